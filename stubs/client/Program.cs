// Stand-in for the Lorrevio Messenger client, which is not here. Started by the update worker as
// "Lorrevio.exe --update-ready <file>", it writes that file to tell the worker it has started, and
// then exits; any other start does nothing.
if (args is ["--update-ready", var ready])
{
    File.WriteAllText(ready, "");
}
