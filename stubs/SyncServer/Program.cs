// Stand-in for the maker's backend: the command that starts it (--urls, --users <file>).
using SyncServer;

var app = await SyncServerApp.StartAsync(args);
await app.WaitForShutdownAsync();
