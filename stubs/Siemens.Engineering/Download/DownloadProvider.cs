// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Download services of a device item or device (DownloadProvider, RHDownloadProvider), the download
// result, and the download itself: it asks the questions the device needs through the delegates,
// stores the downloaded hardware and software on the online device, or writes them to a card folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.Online;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.Download
{
    public delegate void DownloadConfigurationDelegate(DownloadConfiguration downloadConfiguration);

    [Flags]
    public enum DownloadOptions
    {
        Hardware = 1,
        Software = 2,
        All = Hardware | Software,
        SettingsOnly = 4,
        Force = 8
    }

    /// <summary>Ordered by severity: the state of a result is its most severe message.</summary>
    public enum DownloadResultState
    {
        Success,
        Information,
        Warning,
        Error
    }

    public sealed class DownloadProvider
    {
        private readonly EngineeringObject _owner;

        internal DownloadProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public ConnectionConfiguration Configuration => ConnectionConfiguration.Of(_owner);

        /// <summary>
        /// Stores the hardware and software on the OnlineDevice object of the owner, with its
        /// operating state set as the answers decide, rather than transferring them over the
        /// interface to a physical device as the real Siemens.Engineering download does.
        /// </summary>
        public DownloadResult Download(ConfigurationTargetInterface targetInterface, DownloadConfigurationDelegate preConfiguration,
            DownloadConfigurationDelegate postConfiguration, DownloadOptions options)
        {
            Configuration.ApplyConfiguration(targetInterface);
            return new Downloader(_owner, preConfiguration, postConfiguration).ToDevice(Configuration.Describe(), options, false);
        }

        /// <summary>Writes the card content (hardware and software of the device item) into the folder.</summary>
        public DownloadResult Download(DirectoryInfo directory, DownloadConfigurationDelegate configuration)
        {
            // Writes Card.xml with the item's attributes plus one XML model file per software
            // object, in a subfolder named after the item. This is this stub's own XML form, not
            // card data of the device.
            return new Downloader(_owner, configuration, configuration).ToFolder(directory);
        }
    }

    /// <summary>Download of a redundant (R/H) system: to its primary CPU.</summary>
    public sealed class RHDownloadProvider
    {
        private readonly EngineeringObject _owner;

        internal RHDownloadProvider(EngineeringObject owner)
        {
            _owner = owner;
        }

        public ConnectionConfiguration Configuration => ConnectionConfiguration.Of(_owner);

        public DownloadResult DownloadToPrimary(ConfigurationTargetInterface targetInterface, DownloadConfigurationDelegate preConfiguration,
            DownloadConfigurationDelegate postConfiguration, DownloadOptions options)
        {
            Configuration.ApplyConfiguration(targetInterface);
            // Loads into the OnlineDevice object that OnlineDevice.Primary gives for the owner,
            // rather than transferring to the primary CPU of a physical redundant system as the
            // real API does.
            return new Downloader(OnlineDevice.Primary(_owner), preConfiguration, postConfiguration).ToDevice(Configuration.Describe(), options, true);
        }
    }

    public sealed class DownloadResult : EngineeringObject
    {
        internal DownloadResult()
        {
        }

        public DownloadResultMessageComposition Messages => Composition<DownloadResultMessageComposition>("Messages");

        /// <summary>The most severe state of all messages; Success when there are only information messages.</summary>
        public DownloadResultState State
        {
            get
            {
                var worst = AllMessages().Select(message => message.State).DefaultIfEmpty(DownloadResultState.Success).Max();
                return worst == DownloadResultState.Information ? DownloadResultState.Success : worst;
            }
        }

        /// <summary>The error messages (a summary message of sub-messages is not counted).</summary>
        public int ErrorCount => AllMessages().Count(message => message.Messages.Count == 0 && message.State == DownloadResultState.Error);

        public int WarningCount => AllMessages().Count(message => message.Messages.Count == 0 && message.State == DownloadResultState.Warning);

        public override string ToString()
        {
            return State.ToString();
        }

        private IEnumerable<DownloadResultMessage> AllMessages()
        {
            return Descendants().OfType<DownloadResultMessage>();
        }
    }

    public sealed class DownloadResultMessage : EngineeringObject
    {
        internal DownloadResultMessage()
        {
        }

        public string Message => Get<string>("Message");

        public DownloadResultState State => Get<DownloadResultState>("State");

        public DownloadResultMessageComposition Messages => Composition<DownloadResultMessageComposition>("Messages");
    }

    public sealed class DownloadResultMessageComposition : Composition<DownloadResultMessage>
    {
        internal DownloadResultMessageComposition()
        {
        }

        internal DownloadResultMessage Add(string text, DownloadResultState state)
        {
            var message = new DownloadResultMessage();
            message.Attributes["Message"] = text;
            message.Attributes["State"] = state;
            return Add(message);
        }
    }

    /// <summary>One download of a device item: the questions, the transfer and the messages.</summary>
    internal sealed class Downloader
    {
        private readonly EngineeringObject _item;
        private readonly DownloadConfigurationDelegate _pre;
        private readonly DownloadConfigurationDelegate _post;
        private readonly DownloadResult _result = new DownloadResult();
        private DownloadResultMessage _top;
        private DownloadResultMessageComposition _messages;

        internal Downloader(EngineeringObject item, DownloadConfigurationDelegate pre, DownloadConfigurationDelegate post)
        {
            _item = item;
            _pre = pre;
            _post = post;
        }

        private string ItemName => _item.NameValue;

        private PlcSoftware Software => (_item as DeviceItem)?.Software as PlcSoftware;

        /// <summary>Downloads to the online device of the item over the connection.</summary>
        internal DownloadResult ToDevice(string connection, DownloadOptions options, bool redundant)
        {
            _top = _result.Messages.Add($"Download to '{ItemName}' ({connection}).", DownloadResultState.Information);
            _messages = _top.Messages;
            var device = OnlineDevice.Of(_item);
            var hardware = (options & (DownloadOptions.Hardware | DownloadOptions.SettingsOnly)) != 0;
            var software = (options & DownloadOptions.Software) != 0 && Software != null;
            if (!hardware && !software)
            {
                _messages.Add($"Nothing to download with the options '{options}'.", DownloadResultState.Warning);
                return Finish();
            }

            // Only these fixed questions are asked, depending on the options, the RUN state and
            // what the online device already holds. The real download asks the configurations the
            // device engine reports for the target.
            var check = Ask(_pre, new CheckBeforeDownload());
            DownloadConfiguration stop = null;
            if (device.OperatingState == OnlineDevice.Run)
            {
                stop = redundant ? Ask(_pre, new StopHSystem()) : (DownloadConfiguration)Ask(_pre, new StopModules());
            }
            var overwrite = hardware && device.Hardware != null ? Ask(_pre, new OverwriteSystemData()) : null;
            var consistent = software && device.Software != null ? Ask(_pre, new ConsistentBlocksDownload()) : null;

            if (check?.Answered == true)
            {
                _messages.Add(check.Checked ? "The download was checked before loading." : "The download was not checked before loading.",
                    DownloadResultState.Information);
            }
            if (stop is StopModules stopModules && stopModules.Answered && stopModules.CurrentSelection == StopModulesSelections.DoNotStop
                || stop is StopHSystem stopSystem && stopSystem.Answered && stopSystem.CurrentSelection == StopHSystemSelections.DoNotStop)
            {
                _messages.Add($"'{ItemName}' is in RUN and was not stopped; the download was canceled.", DownloadResultState.Error);
            }
            if (overwrite?.Answered == true && overwrite.CurrentSelection == OverwriteSystemDataSelections.DoNotOverwrite)
            {
                _messages.Add($"The system data of '{ItemName}' was not overwritten; the download was canceled.", DownloadResultState.Error);
            }
            if (_result.State == DownloadResultState.Error)
            {
                return Finish();
            }

            if (stop != null)
            {
                device.OperatingState = OnlineDevice.Stop;
                _messages.Add($"'{ItemName}' was stopped.", DownloadResultState.Information);
            }
            if (hardware)
            {
                device.Hardware = HardwareOf(_item);
                _messages.Add($"The hardware configuration of '{ItemName}' was downloaded.", DownloadResultState.Information);
            }
            if (software)
            {
                var onlyChanges = consistent != null && consistent.CurrentSelection == ConsistentBlocksDownloadSelections.OnlyDownloadChanges;
                var offline = ModelFile.Write(Software);
                var loaded = 0;
                foreach (var change in Changes(device.Software, offline, onlyChanges))
                {
                    _messages.Add(change.Value == null
                        ? $"{change.Key} was deleted from '{ItemName}'."
                        : $"{change.Key} was downloaded to '{ItemName}'.", DownloadResultState.Information);
                    loaded++;
                }
                if (loaded == 0)
                {
                    _messages.Add($"The software of '{ItemName}' is up to date.", DownloadResultState.Information);
                }
                device.Software = offline;
            }
            device.Set("Downloaded", DateTime.Now);

            if (device.OperatingState == OnlineDevice.Stop)
            {
                var start = Ask(_post, new StartModules());
                if (start.Answered && start.CurrentSelection == StartModulesSelections.Start)
                {
                    device.OperatingState = OnlineDevice.Run;
                    _messages.Add($"'{ItemName}' was started.", DownloadResultState.Information);
                }
                else if (start.Answered)
                {
                    _messages.Add($"'{ItemName}' stays in STOP.", DownloadResultState.Information);
                }
            }
            return Finish();
        }

        /// <summary>Writes the card content of the item into the folder: Card.xml and one file per software object.</summary>
        internal DownloadResult ToFolder(DirectoryInfo directory)
        {
            if (directory == null)
            {
                throw new EngineeringException("No folder was given for the download.");
            }
            _top = _result.Messages.Add($"Download of '{ItemName}' to '{directory.FullName}'.", DownloadResultState.Information);
            _messages = _top.Messages;
            var root = Path.Combine(directory.FullName, FileName(ItemName ?? "Device"));
            var cardFile = Path.Combine(root, "Card.xml");
            var softwareFolder = Path.Combine(root, "Software");
            var exists = File.Exists(cardFile);

            var target = Ask(_pre, new TargetForSoftware());
            var overwrite = exists ? Ask(_pre, new OverwriteOnMemoryCard()) : null;
            var consistent = exists && Software != null ? Ask(_pre, new ConsistentBlocksDownload()) : null;
            var alarmTexts = Software != null ? Ask(_pre, new AlarmTextLibrariesDownload()) : null;
            if (target.Answered && target.CurrentSelection == TargetForSoftwareSelections.DoNotUseTargets)
            {
                _messages.Add("No target was selected for the software; the download was canceled.", DownloadResultState.Error);
            }
            if (_result.State == DownloadResultState.Error)
            {
                return Finish();
            }

            Directory.CreateDirectory(softwareFolder);
            new XElement("Card",
                new XAttribute("Device", ItemName ?? ""),
                new XAttribute("Target", target.CurrentSelection.ToString()),
                new XAttribute("AlarmTextLibraries", alarmTexts?.CurrentSelection.ToString() ?? ""),
                new XAttribute("Written", DateTime.Now.ToString("o")),
                HardwareOf(_item)).Save(cardFile);
            _messages.Add($"The hardware configuration of '{ItemName}' was written ({target.CurrentSelection}).", DownloadResultState.Information);

            if (Software != null)
            {
                var onlyChanges = consistent != null && consistent.CurrentSelection == ConsistentBlocksDownloadSelections.OnlyDownloadChanges;
                var present = Directory.GetFiles(softwareFolder, "*.xml")
                    .ToDictionary(file => Path.GetFileNameWithoutExtension(file), file => XElement.Load(file));
                var offline = TopObjects(ModelFile.Write(Software)).ToDictionary(pair => FileName(pair.Key), pair => pair.Value);
                foreach (var name in present.Keys.Where(name => !offline.ContainsKey(name) || !onlyChanges))
                {
                    File.Delete(Path.Combine(softwareFolder, name + ".xml"));
                }
                var written = 0;
                foreach (var entry in offline)
                {
                    if (onlyChanges && present.TryGetValue(entry.Key, out var old) && XNode.DeepEquals(old, entry.Value))
                    {
                        continue;
                    }
                    entry.Value.Save(Path.Combine(softwareFolder, entry.Key + ".xml"));
                    _messages.Add($"{entry.Key} was written.", DownloadResultState.Information);
                    written++;
                }
                if (written == 0)
                {
                    _messages.Add($"The software of '{ItemName}' on the card is up to date.", DownloadResultState.Information);
                }
            }
            return Finish();
        }

        /// <summary>Gives the first message the state of the whole download.</summary>
        private DownloadResult Finish()
        {
            _top.Attributes["State"] = _result.State;
            return _result;
        }

        /// <summary>Asks the question through the delegate; a question left unanswered is an error.</summary>
        private T Ask<T>(DownloadConfigurationDelegate configurationDelegate, T configuration) where T : DownloadConfiguration
        {
            configurationDelegate?.Invoke(configuration);
            if (!configuration.Answered)
            {
                _messages.Add($"The download configuration '{typeof(T).Name}' was not answered.", DownloadResultState.Error);
            }
            return configuration;
        }

        /// <summary>The attributes of the item, without its children.</summary>
        private static XElement HardwareOf(EngineeringObject item)
        {
            var element = ModelFile.Write(item);
            element.Elements().Where(child => child.Name != "Attribute").Remove();
            return element;
        }

        /// <summary>
        /// The objects to load (value = model) or to delete (value = null), keyed "Kind 'Name'": all
        /// objects of the offline software, or only those that differ from the online software.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, XElement>> Changes(XElement online, XElement offline, bool onlyChanges)
        {
            var before = online == null ? new Dictionary<string, XElement>() : TopObjects(online).ToDictionary(pair => pair.Key, pair => pair.Value);
            var after = TopObjects(offline).ToList();
            foreach (var pair in after)
            {
                if (!onlyChanges || !before.TryGetValue(pair.Key, out var old) || !XNode.DeepEquals(old, pair.Value))
                {
                    yield return pair;
                }
            }
            foreach (var key in before.Keys.Except(after.Select(pair => pair.Key)))
            {
                yield return new KeyValuePair<string, XElement>(key, null);
            }
        }

        /// <summary>The named objects of a software model that are not groups, each keyed "Kind 'Name'" (first of a key wins).</summary>
        private static IEnumerable<KeyValuePair<string, XElement>> TopObjects(XElement software)
        {
            var seen = new HashSet<string>();
            var pending = new Stack<XElement>(Contained(software).Reverse());
            while (pending.Count > 0)
            {
                var element = pending.Pop();
                var type = ((string)element.Attribute("Type") ?? "").Split('.').Last();
                var name = element.Elements("Attribute").FirstOrDefault(attribute => (string)attribute.Attribute("Name") == "Name")?.Value;
                if (name == null || type.EndsWith("Group", StringComparison.Ordinal) || type.EndsWith("Folder", StringComparison.Ordinal))
                {
                    foreach (var inner in Contained(element).Reverse())
                    {
                        pending.Push(inner);
                    }
                }
                else if (seen.Add($"{type} '{name}'"))
                {
                    yield return new KeyValuePair<string, XElement>($"{type} '{name}'", element);
                }
            }
        }

        private static IEnumerable<XElement> Contained(XElement element)
        {
            return element.Elements("Child").Concat(element.Elements("Composition")).Elements("Object");
        }

        private static string FileName(string text)
        {
            var kept = text.Where(c => c != '\'').Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c);
            return new string(kept.ToArray());
        }
    }
}
