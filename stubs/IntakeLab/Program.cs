// Starts the stand-in for the GarnoRel local intake lab: IntakeLab [PORT] [FOLDER]. Port 8046 is
// the one an intake-lab build of the Recorder uses when no origin is configured.
using GarnoRel.IntakeLab;

int port = args.Length > 0 ? int.Parse(args[0]) : 8046;
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "garnorel-intake-lab"));
using var lab = new IntakeLabServer(port, folder);
Console.WriteLine($"GarnoRel intake lab stand-in listening on {lab.Origin}, keeping received files in {folder}.");
Console.WriteLine($"Point the Recorder at it with GARNOREL_RECORDER_INTAKE_LAB=1 and GARNOREL_RECORDER_INTAKE_ORIGIN={lab.Origin}. Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
