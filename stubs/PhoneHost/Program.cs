// Stand-in for the phone, run from a console: starts the app, prints its screen, then runs one typed
// command a line (tap, type, answer, back, show, quit; after the file picker opens, a path or nothing).
using PhoneHost;

using var phone = new Phone();
Console.WriteLine(phone.Start(RalvaNix.MauiProgram.CreateMauiApp));
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    Console.WriteLine(phone.Do(line.Trim()));
