// The game's part and no more: loads the module from its SubModule.xml (and TAOM's with --taom), lets the
// main menu tick, starts a new campaign and ticks it, printing what the game shows and the mod's log lines.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

string modules = Path.Combine(AppContext.BaseDirectory, "Modules");
string log = Path.Combine(GameHost.DocumentsFolder, "Configs", "BLCharacterImport.log");
long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;
int shown = 0;

if (args.Contains("--taom"))
    GameHost.LoadModule(Path.Combine(modules, "TAOM", "SubModule.xml"));
GameHost.LoadModule(Path.Combine(modules, "BannerlordDB", "SubModule.xml"));
Run(3f);
Console.WriteLine("[game] new campaign");
GameHost.StartNewCampaign();
Run(3f);

if (File.Exists(log))
{
    using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
    reader.BaseStream.Seek(logStart, SeekOrigin.Begin);
    Console.WriteLine("[mod log]");
    Console.Write(reader.ReadToEnd());
}

// Real-time frames, printing each message and inquiry as the game would show it.
void Run(float seconds)
{
    for (float time = 0; time < seconds; time += 1 / 60f)
    {
        GameHost.Tick(1 / 60f);
        Thread.Sleep(16);
        lock (InformationManager.Messages)
            foreach (string message in InformationManager.Messages.Skip(shown).ToList())
                Console.WriteLine("[game] " + message);
        shown = InformationManager.Messages.Count;
    }
    if (MBInformationManager.ActiveMultiSelection is MultiSelectionInquiryData inquiry)
        Console.WriteLine("[game] inquiry: " + inquiry.TitleText + ": " + string.Join(", ", inquiry.InquiryElements.Select(e => e.Title)));
}
