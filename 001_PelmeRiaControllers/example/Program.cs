// The library's start: a V7 and a V9 controller, each on its stand-in device, get a few users and read them back.
using PelmeRia.Controllers;
using PelmeRia.Controllers.V7;
using PelmeRia.Controllers.V9;
using PelmeRia.Definitions;
using PelmeRia.Stubs;

// The V7 controller gets its device through SetCommunicationStream and the V9 one below through
// SetCommunicationLine; each device is set before Run adds settings and connects.
var v7 = new FentevoV7Controller(1);
v7.SetCommunicationStream(new FentevoV7Device("REG7", 8, 9, 3, 64, DateTime.Now, 1));
Run(v7, "REG7");
// After Run has written three users, GetUsers reads them back; Name is read with the second
// argument true, unlike Card and Group.
foreach (FentevoData user in v7.GetUsers())
    Console.WriteLine($"  V7 user card {user.Get("Card")}, group {user.Get("Group")}, name {user.Get("Name", true)}");
v7.Disconnect();

var v9 = new FentevoV9Controller(2);
v9.SetCommunicationLine(new FentevoV9Device(1, "9Y0", 9, 8, 46, "PRC", 1));
Run(v9, "9Y0");
Console.WriteLine($"  9Y0 commercial name: {v9.ToDiscovery().CommercialName}");
v9.Disconnect();

static void Run(IFentevoController controller, string model)
{
    var settings = new FentevoData { { "Address", "1" }, { "Model", model }, { "Name", model + " at the door" }, { "Reader1Door1", "true" } };
    controller.Add(settings);
    controller.Connect();
    FentevoData identity = controller.GetSettings();
    // When Get("Version", true) gives null, the version is put together as
    // VersionMajor.VersionMinor.BuildVersion.
    Console.WriteLine($"{model}: model {identity.Get("Model")}, version {identity.Get("Version", true) ?? $"{identity.Get("VersionMajor")}.{identity.Get("VersionMinor")}.{identity.Get("BuildVersion")}"}, time {identity.Get("Time")}");

    // This one interval, Id 1, runs from 07:00 to 18:00 today, Monday to Friday. It is stored
    // under two keys: (1,1,1,0,0) and (1,2,2,2,0), the key the automatic function lists.
    var interval = new PelmeRiaTimeInterval { Id = 1, From = DateTime.Today.AddHours(7), To = DateTime.Today.AddHours(18), Monday = true, Tuesday = true, Wednesday = true, Thursday = true, Friday = true };
    var intervalKey = Tuple.Create(1, 1, 1, 0, 0);
    var options = new ControllerSetDataOptions();
    options.Intervals[intervalKey] = interval;
    options.AutomaticFunctions.Add(new PelmeRiaAutomaticFunction { Reader = 1, Function = 2, Intervals = { Tuple.Create(1, 2, 2, 2, 0) } });
    options.Intervals[Tuple.Create(1, 2, 2, 2, 0)] = interval;
    foreach (var (card, name, pin) in new[] { ("1001", "Ana Novak", "1234"), ("1002", "Marek Horvat", "5678"), ("1003", "Eva Kral", "") })
    {
        var user = new PelmeRiaUser { CardID = card, Name = name, PIN = pin };
        // Each user's entry names reader 1 and time interval 1, which is the Id of the interval
        // above; the third user has an empty PIN.
        user.Intervals.Add(new PelmeRiaUserTimeInterval { Reader = 1, TimeInterval = 1, Function = 1, AlternativeFunction = 1 });
        options.Users.Add(user);
    }
    controller.SetData(options);
    // FindCard is asked for each card only after SetData has been called with all of them.
    foreach (PelmeRiaUser user in options.Users)
        Console.WriteLine($"  {model} card {user.CardID} ({user.Name}) found at {controller.FindCard(user.CardID)}");
}
