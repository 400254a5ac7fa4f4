// Stand-in for the RalvoVo cloud feedback function: run it, then point RALBENOR_RALVOVO_URL at it.
using RalvoVoFeedbackStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 5181;
using var server = new FeedbackStubServer(port);
server.Start();
Console.WriteLine($"Feedback stand-in listening on {server.BaseUrl} (Ctrl+C to stop)");
await Task.Delay(Timeout.Infinite);
