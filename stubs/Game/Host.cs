// Stand-in of the game's API: the module loader, the application loop and campaign start, save and load (TaleWorlds.MountAndBlade, TaleWorlds.ModuleManager).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterCreationContent;
using TaleWorlds.Core;
using TaleWorlds.ModuleManager;

namespace TaleWorlds.ModuleManager
{
    public sealed class ModuleInfo
    {
        internal ModuleInfo(string id, string name, string version, string folderPath)
        {
            Id = id;
            Name = name;
            Version = version;
            FolderPath = folderPath;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; }
        public string FolderPath { get; }
    }

    public static class ModuleHelper
    {
        internal static readonly List<ModuleInfo> Loaded = new List<ModuleInfo>();

        public static IEnumerable<ModuleInfo> GetModules() => Loaded.ToList();
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnApplicationTick(float dt)
        {
        }

        protected internal virtual void InitializeGameStarter(Game game, IGameStarter starterObject)
        {
        }
    }

    /// <summary>
    /// The game's host: loads modules from their SubModule.xml, runs the application loop and starts,
    /// saves and loads campaigns.
    /// </summary>
    public static class GameHost
    {
        private static readonly List<MBSubModuleBase> SubModules = new List<MBSubModuleBase>();

        /// <summary>The game's documents folder, made at start as the game does.</summary>
        public static string DocumentsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create), "Mount and Blade II Bannerlord");

        /// <summary>Reads the manifest, loads each submodule's DLL by assembly name and calls OnSubModuleLoad.</summary>
        public static ModuleInfo LoadModule(string subModuleXmlPath)
        {
            Directory.CreateDirectory(Path.Combine(DocumentsFolder, "Configs"));
            var manifest = new XmlDocument();
            manifest.Load(subModuleXmlPath);
            XmlElement root = manifest.DocumentElement;
            var module = new ModuleInfo(Value(root, "Id"), Value(root, "Name"), Value(root, "Version"),
                Path.GetDirectoryName(Path.GetFullPath(subModuleXmlPath)));
            ModuleInfo loaded = ModuleHelper.Loaded.FirstOrDefault(m => m.Id == module.Id);
            if (loaded != null)
                return loaded;
            ModuleHelper.Loaded.Add(module);
            foreach (XmlNode subModule in root.SelectNodes("SubModules/SubModule"))
            {
                string dll = Value(subModule, "DLLName");
                string type = Value(subModule, "SubModuleClassType");
                Assembly assembly;
                try
                {
                    // Only the file name without extension is used, so the DLL must already be
                    // resolvable by the runtime, whereas the game loads it from the module's own
                    // bin folder.
                    assembly = Assembly.Load(Path.GetFileNameWithoutExtension(dll));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[game] module " + module.Id + ": " + dll + " not loaded: " + ex.Message);
                    continue;
                }
                if (string.IsNullOrEmpty(type))
                    continue;
                var instance = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(type, true), true);
                SubModules.Add(instance);
                instance.OnSubModuleLoad();
            }
            return module;
        }

        private static string Value(XmlNode node, string name) => node.SelectSingleNode(name)?.Attributes?["value"]?.Value;

        /// <summary>One frame: every submodule's tick, then the campaign's map time.</summary>
        public static void Tick(float dt)
        {
            foreach (MBSubModuleBase subModule in SubModules)
                subModule.OnApplicationTick(dt);
            Campaign.Current?.Tick(dt);
        }

        /// <summary>A new campaign: the default world, the modules' behaviours, then character creation.</summary>
        public static Campaign StartNewCampaign()
        {
            var campaign = new Campaign(null);
            Launch(campaign, null);
            Game.Current.GameStateManager.PushState(new CharacterCreationState());
            return campaign;
        }

        public static CampaignSave SaveCampaign() => Campaign.Current.Save();

        public static Campaign LoadCampaign(CampaignSave save)
        {
            var campaign = new Campaign(save.Campaign);
            Launch(campaign, save);
            return campaign;
        }

        private static void Launch(Campaign campaign, CampaignSave save)
        {
            var game = new Game(campaign);
            Game.Current = game;
            var starter = new CampaignGameStarter();
            starter.AddBehavior(new TaleWorlds.CampaignSystem.CampaignBehaviors.PerkResetCampaignBehavior());
            foreach (MBSubModuleBase subModule in SubModules)
                subModule.InitializeGameStarter(game, starter);
            campaign.Launch(starter, save);
        }
    }
}
