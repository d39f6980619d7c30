/*
 * Runs each path given on the command line through the library's architecture, hash and signature
 * checks, and prints one block per file. The host OS and process architecture are read once and
 * printed first. The OS value is reused to ask whether each .inf file targets it. With no path, it
 * prints a usage line and exits with 1; otherwise it exits with 0.
 */
using RainDriver.App.Tools;

// Prints what the library answers for each driver file named on the command line.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project example -- FILE...");
    return 1;
}

var os = Arch.Os;
Console.WriteLine($"OS: {os}, process: {Arch.Process}, arm64 OS: {Arch.IsArm64Os}");
foreach (var file in args)
{
    var (status, signer) = SignatureCheck.Check(file);
    var facts = new List<string>
    {
        $"machine: {Arch.PeMachine(file)}",
        $"authenticode sha256: {AuthentiHash.Sha256(file) ?? "-"}",
        $"catalog sha256: {SignatureCheck.WindowsSha256(file) ?? "-"}",
    };
    if (file.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
        facts.Add($"targets {os}: {Arch.InfApplicableFile(file, os)}");
    // An empty signer leaves the note empty, so the note line is not printed for that file.
    var item = new ConnItem("Driver file", file, status, facts, signer.Length > 0 ? $"signed by {signer}" : "");

    Console.WriteLine($"\n{item.Area}: {item.Name}\n  status: {item.Status}");
    foreach (var fact in item.Facts) Console.WriteLine($"  {fact}");
    if (item.Note.Length > 0) Console.WriteLine($"  note: {item.Note}");
}
return 0;
