// Stand-in for the client's side of loading the extension: MEF composition of its exports with
// the client's services, the storage context menu, and the change notifications.
using Ascon.Pilot.SDK;
using Ascon.Pilot.SDK.Menu;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PilotHost
{
    public class MenuItem : IMenuItemBuilder
    {
        public string Name { get; set; }

        public string Header { get; private set; }

        public bool IsEnabled { get; private set; } = true;

        public IMenuItemBuilder WithHeader(string header) { Header = header; return this; }

        public IMenuItemBuilder WithIsEnabled(bool isEnabled) { IsEnabled = isEnabled; return this; }

        public IMenuItemBuilder WithIcon(byte[] icon) { return this; }
    }

    public class MenuBuilder : IMenuBuilder
    {
        public MenuBuilder(params string[] existingItems)
        {
            Items = existingItems.Select(x => new MenuItem { Name = x }).ToList();
        }

        public List<MenuItem> Items { get; }

        public int Count => Items.Count;

        public IMenuItemBuilder AddItem(string name, int index)
        {
            var item = new MenuItem { Name = name };
            Items.Insert(Math.Min(index, Items.Count), item);
            return item;
        }
    }

    public class DialogService : IPilotDialogService
    {
        public void ShowBalloon(string title, string text, PilotBalloonIcon icon)
        {
            Console.WriteLine($"balloon: {title}: {text}");
        }
    }

    public class Host
    {
        private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan NothingApplied = TimeSpan.FromSeconds(3);

        public Host(string storageFolder)
        {
            Storage = new Storage(storageFolder);
            Modifier = new Modifier(Storage);

            // The WPF types of the extension cannot load on the plain runtime, so the catalog
            // holds the types that do.
            var extension = Assembly.Load("CryptoProvider.CryptoAPI");
            Type[] types;
            try
            {
                types = extension.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(x => x != null).ToArray();
            }
            var container = new CompositionContainer(new TypeCatalog(types));
            container.ComposeExportedValue<IObjectsRepository>(Storage);
            container.ComposeExportedValue<IFileProvider>(Storage);
            container.ComposeExportedValue<IObjectModifier>(Modifier);
            container.ComposeExportedValue<IPilotDialogService>(new DialogService());
            Menus = container.GetExportedValues<IMenu<StorageContext>>().ToList();
            ChangeProcessors = container.GetExportedValues<IObjectChangeProcessor>().ToList();
            Signer = container.GetExportedValue<IDigitalSigner>();
        }

        public Storage Storage { get; }

        public Modifier Modifier { get; }

        public IReadOnlyList<IMenu<StorageContext>> Menus { get; }

        public IReadOnlyList<IObjectChangeProcessor> ChangeProcessors { get; }

        public IDigitalSigner Signer { get; }

        public StorageContext Select(IEnumerable<string> paths)
        {
            return new StorageContext(Storage.GetStorageObjects(paths).ToList());
        }

        public List<MenuItem> ShowMenu(IEnumerable<string> paths)
        {
            var builder = new MenuBuilder();
            var context = Select(paths);
            foreach (var menu in Menus)
            {
                menu.Build(builder, context);
            }
            return builder.Items;
        }

        public void Click(string item, IEnumerable<string> paths)
        {
            var context = Select(paths);
            foreach (var menu in Menus)
            {
                menu.OnMenuItemClick(item, context);
            }
        }

        public void Recycle(string path)
        {
            var old = FindObject(path);
            var recycled = old.Clone();
            recycled.State = ObjectState.InRecycleBin;
            SendChange(old, recycled);
        }

        public void ReplaceContent(string path, string text)
        {
            var old = FindObject(path);
            var content = Encoding.UTF8.GetBytes(text);
            File.WriteAllBytes(path, content);
            var changed = old.Clone();
            changed.Files.Clear();
            changed.Files.Add(new StoredFile(old.DisplayName, content));
            SendChange(old, changed);
        }

        public void SendChange(DataObject old, DataObject changed)
        {
            Storage.Put(changed);
            foreach (var processor in ChangeProcessors)
            {
                processor.ProcessChanges(new[] { new DataObjectChange(old, changed) }, Modifier);
            }
        }

        /// <summary>
        /// Runs the action, waits until the extension's background work has applied (or a few
        /// seconds pass with nothing applied), and gives what changed in the folder.
        /// </summary>
        public List<string> RunAndWait(Action action)
        {
            var before = ReadFolder();
            var applied = Modifier.ApplyCount;
            action();
            var watch = Stopwatch.StartNew();
            var lastChange = TimeSpan.Zero;
            while (applied == Modifier.ApplyCount ? watch.Elapsed < NothingApplied : watch.Elapsed - lastChange < Quiet)
            {
                Thread.Sleep(100);
                if (applied != Modifier.ApplyCount)
                {
                    applied = Modifier.ApplyCount;
                    lastChange = watch.Elapsed;
                }
            }
            var after = ReadFolder();
            return after.Keys.Except(before.Keys).Select(x => $"added: {x}")
                .Concat(before.Keys.Except(after.Keys).Select(x => $"removed: {x}"))
                .Concat(after.Keys.Intersect(before.Keys).Where(x => after[x] != before[x]).Select(x => $"changed: {x}"))
                .OrderBy(x => x.Substring(x.IndexOf(' ')), StringComparer.Ordinal).ToList();
        }

        private DataObject FindObject(string path)
        {
            return (DataObject)Storage.GetStorageObjects(new[] { path }).First().DataObject
                ?? throw new FileNotFoundException($"{path} is not in the storage folder.");
        }

        private Dictionary<string, string> ReadFolder()
        {
            var root = Storage.GetStoragePath();
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .ToDictionary(x => Path.GetRelativePath(root, x), x => Convert.ToHexString(MD5.HashData(File.ReadAllBytes(x))));
        }
    }
}
