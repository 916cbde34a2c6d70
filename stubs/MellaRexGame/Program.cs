// Stand-in for the game MellaRex, which is not part of this project:
// it appends the arguments it was started with, and the folder it was started in, to launches.txt beside itself, and exits.
File.AppendAllText(
    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launches.txt"),
    $"{string.Join(" ", args)} | {Environment.CurrentDirectory}{Environment.NewLine}");
