// Stand-in for the lesson portal's API server, which cannot be had here. Start it with
// dotnet run --project stubs/LessonApi -- --urls http://127.0.0.1:5080 --data DIR
LessonApi.LessonApiServer.Build(args).Run();
