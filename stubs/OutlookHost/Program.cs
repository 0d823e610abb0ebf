// Stand-in for Outlook + the Add-in Express loader: the add-in's start. It does the host's part and no more:
// builds the Outlook stand-in from its sample mailbox, loads the AddinModule with the add-in's own .config (this
// program's config is the add-in's app.config, as the loader's application domain would have), raises
// AddinInitialize, the Outlook Startup and AddinStartupComplete, shows the add-in's ribbon and command-bar
// controls by caption in a window and passes clicks and Outlook events (selection, new mail, send, ...) to
// the add-in, from the window (double-click a control) or from commands typed on standard input, so that a
// run can be scripted. It starts stubs/DataService beside it and stops it on quit. The add-in's log shows
// in the console. Start: xvfb-run -a mono OutlookHost.exe
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using ADXOlExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes;
using ADXOlInspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using PellaRel.AddIn.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace PellaRel.OutlookHost
{
    internal class Host : Form
    {
        private const string Help = "Commands: list | click <control> | select <entry id>[,<entry id>...] | open <entry id> | reply <entry id> | "
            + "send <entry id> | newmail <entry id>[,<entry id>...] | move <entry id> <folder> | folder <folder> | wait <ms> | quit\n"
            + "(an entry id may be given by its last 8 digits; a folder as a path such as Inbox\\Projects)";

        private readonly Outlook.Application app;
        private readonly TreeView tree = new TreeView { Dock = DockStyle.Fill };
        private readonly Dictionary<Component, string> names = new Dictionary<Component, string>();
        private AddinModule module;
        private ADXOutlookAppEvents events;
        private ADXOlFormsManager forms;
        private List<Component> parts = new List<Component>();
        private Outlook.MailItem inlineResponse;
        private string shown;
        private bool quitting;

        [STAThread]
        private static void Main()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var address = new Uri(ConfigurationManager.AppSettings["dataServiceUrl"] ?? "http://127.0.0.1:5080/");
            var dataService = StartDataService(Path.Combine(dir, "DataService.exe"), address.Port);
            try
            {
                Application.Run(new Host(Outlook.Application.Load(Path.Combine(dir, "SampleMailbox.xml"))));
            }
            finally
            {
                if (!dataService.HasExited)
                    dataService.Kill();
            }
        }

        private static Process StartDataService(string exe, int port)
        {
            var mono = Type.GetType("Mono.Runtime") != null;
            var process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + port) { UseShellExecute = false });
            // The add-in logs in at start-up: wait until the service listens.
            for (var i = 0; i < 50 && !process.HasExited; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return process;
        }

        private Host(Outlook.Application app)
        {
            this.app = app;
            Text = "Outlook (stand-in): " + app.Session.CurrentUser.Name;
            Size = new System.Drawing.Size(520, 640);
            Controls.Add(tree);
            tree.NodeMouseDoubleClick += (s, e) =>
            {
                if (e.Node.Name != "")
                    Run("click " + e.Node.Name);
            };
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += (s, e) => ShowControls(false);
            timer.Start();
        }

        //---------------------------------------------------------------------
        // Start: in the message loop, as the add-in captures its synchronization context at Startup

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The module's static constructor configures log4net from this program's (the add-in's) config;
            // then the log goes to the console as well.
            RuntimeHelpers.RunClassConstructor(typeof(AddinModule).TypeHandle);
            var console = new ConsoleAppender { Layout = new PatternLayout("%date{HH:mm:ss} %-5level %logger{1} - %message%newline%exception") };
            console.ActivateOptions();
            var repository = (Hierarchy)LogManager.GetRepository(typeof(AddinModule).Assembly);
            repository.Root.AddAppender(console);
            repository.Configured = true;

            module = new AddinModule { HostApplication = app, HostType = ADXOfficeHostApp.ohaOutlook, HostMajorVersion = 16 };
            foreach (var field in typeof(AddinModule).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.GetValue(module) is Component part && !names.ContainsKey(part))
                    names[part] = field.Name;
            parts = module.GetContainer().Components.Cast<Component>().ToList();
            events = parts.OfType<ADXOutlookAppEvents>().Single();
            forms = parts.OfType<ADXOlFormsManager>().Single();

            app.Startup += events.RaiseStartup;
            app.Quit += events.RaiseQuit;
            app.NewMailEx += events.RaiseNewMailEx;
            // The cancel flag is not passed on, so the add-in cannot stop a send here, unlike
            // Outlook, where setting Cancel to true in ItemSend keeps the item from being sent.
            app.ItemSend += (object item, ref bool cancel) => events.RaiseItemSend(item);
            app.Explorers.NewExplorer += Hook;
            app.Inspectors.NewInspector += Hook;

            Step("AddinInitialize", module.RaiseAddinInitialize);
            Step("Startup", app.RaiseStartup);
            Step("AddinStartupComplete", module.RaiseAddinStartupComplete);
            Step("NewExplorer", () => Hook(app.ActiveExplorer()));
            Step("ExplorerActivate", app.ActiveExplorer().Activate);
            Console.WriteLine(Help);
            ShowControls(true);
            new Thread(ReadCommands) { IsBackground = true }.Start();
        }

        private static void Step(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("host: {0}: {1}", name, ex);
            }
        }

        private void Hook(Outlook.Explorer explorer)
        {
            explorer.SelectionChange += () => events.RaiseExplorerSelectionChange(explorer);
            explorer.FolderSwitch += () => ShowExplorerForms(explorer);
            explorer.ActivateEvent += () => events.RaiseExplorerActivate(explorer);
            explorer.Deactivate += () => events.RaiseExplorerDeactivate(explorer);
            explorer.CloseEvent += () =>
            {
                events.RaiseExplorerClose(explorer);
                forms.CloseForms(explorer);
            };
            events.RaiseNewExplorer(explorer);
            ShowExplorerForms(explorer);
        }

        private void Hook(Outlook.Inspector inspector)
        {
            var folder = (((Outlook.MailboxItem)inspector.CurrentItem).Parent as Outlook.MAPIFolder)?.Name ?? "";
            inspector.ActivateEvent += () => events.RaiseInspectorActivate(inspector, folder);
            inspector.Deactivate += () => events.RaiseInspectorDeactivate(inspector, folder);
            inspector.CloseEvent += () =>
            {
                events.RaiseInspectorClose(inspector, folder);
                forms.CloseForms(inspector);
            };
            Step("NewInspector", () => events.RaiseNewInspector(inspector, folder));
            if (inspector.CurrentItem is Outlook.MailItem)
                Step("inspector forms", () => forms.ShowInspectorForms(inspector, ADXOlInspectorItemTypes.olInspectorItemMail));
            inspector.Activate();
        }

        private void ShowExplorerForms(Outlook.Explorer explorer)
        {
            var type = explorer.CurrentFolder.DefaultItemType;
            // The panes embed WPF: under Mono creating them fails, the add-in goes on without them.
            Step("explorer forms", () => forms.ShowExplorerForms(explorer, type == Outlook.OlItemType.olContactItem ? ADXOlExplorerItemTypes.olExplorerItemContact
                : type == Outlook.OlItemType.olMailItem ? ADXOlExplorerItemTypes.olExplorerItemMail : ADXOlExplorerItemTypes.None));
        }

        //---------------------------------------------------------------------
        // The controls, as a ribbon host shows them (a control shows when it and its group are visible)

        private void ShowControls(bool print)
        {
            var lines = new List<string>();
            var nodes = new List<TreeNode>();
            foreach (var root in parts.OfType<ADXRibbonTab>().Cast<Component>().Concat(parts.OfType<ADXRibbonContextMenu>()).Concat(parts.OfType<ADXCommandBar>()))
                if (Visible(root))
                    nodes.Add(Node(root, "", lines));
            var text = string.Join("\n", lines);
            if (print)
                Console.WriteLine(text);
            if (text == shown)
                return;
            shown = text;
            tree.BeginUpdate();
            tree.Nodes.Clear();
            tree.Nodes.AddRange(nodes.ToArray());
            tree.ExpandAll();
            tree.EndUpdate();
        }

        private TreeNode Node(Component control, string indent, List<string> lines)
        {
            var name = names.TryGetValue(control, out var field) ? field : "";
            var caption = control is ADXRibbonTab tab ? "Tab " + (string.IsNullOrEmpty(tab.IdMso) ? tab.Caption : tab.IdMso) + " (" + tab.Ribbons + ")"
                : control is ADXRibbonContextMenu menu ? "Context menu " + string.Join(", ", menu.ContextMenuNames)
                : control is ADXCommandBar bar ? "Command bar " + bar.CommandBarName + (bar.UseForRibbon ? "" : " (not on a ribbon host)")
                : control is ADXRibbonControl ribbonControl ? ribbonControl.Caption : ((ADXCommandBarControl)control).Caption;
            if ((control as ADXRibbonButton)?.Enabled == false)
                caption += " (disabled)";
            var node = new TreeNode(caption + (name == "" ? "" : "  [" + name + "]")) { Name = name };
            lines.Add(indent + node.Text);
            foreach (var child in Children(control).Where(Visible))
                node.Nodes.Add(Node(child, indent + "  ", lines));
            return node;
        }

        private static IEnumerable<Component> Children(Component control)
        {
            return (IEnumerable<Component>)(control as ADXRibbonTab)?.Controls ?? (control as ADXRibbonGroup)?.Controls ?? (control as ADXRibbonMenu)?.Controls
                ?? (control as ADXRibbonContextMenu)?.Controls ?? (control as ADXRibbonDropDown)?.Items ?? (IEnumerable<Component>)(control as ADXCommandBar)?.Controls
                ?? (control as ADXCommandBarPopup)?.Controls ?? Enumerable.Empty<Component>();
        }

        private static bool Visible(Component control)
        {
            return (control as ADXRibbonControl)?.Visible ?? (control as ADXCommandBarControl)?.Visible ?? true;
        }

        //---------------------------------------------------------------------
        // Commands

        private void ReadCommands()
        {
            try
            {
                string line;
                while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
                {
                    if (line.StartsWith("wait"))
                        Thread.Sleep(line.Length > 5 ? int.Parse(line.Substring(5)) : 1000);
                    else if (line != "")
                        Invoke(new Action(() => Run(line)));
                }
                Invoke(new Action(() => Run("quit")));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Run(string line)
        {
            Console.WriteLine("> " + line);
            var words = line.Split(new[] { ' ' }, 2);
            var argument = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                switch (words[0])
                {
                    case "list": ShowControls(true); return;
                    case "click": Click(Find(argument)); break;
                    case "select": Select(argument.Split(',').Select(Item).ToList()); break;
                    case "open": ((Outlook.MailboxItem)Item(argument)).Display(); break;
                    case "reply": Reply((Outlook.MailItem)Item(argument)); break;
                    case "send": Send((Outlook.MailItem)Item(argument)); break;
                    case "newmail": app.RaiseNewMailEx(string.Join(",", argument.Split(',').Select(id => ((Outlook.MailboxItem)Item(id)).EntryID))); break;
                    case "move": ((Outlook.MailboxItem)Item(argument.Split(' ')[0])).Move(Folder(argument.Split(new[] { ' ' }, 2)[1])); break;
                    case "folder": app.ActiveExplorer().CurrentFolder = Folder(argument); break;
                    case "quit": Quit(); return;
                    default: Console.WriteLine(Help); return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("host: {0}: {1}", line, ex is ArgumentException || ex is COMException ? ex.Message : ex.ToString());
            }
            ShowControls(false);
        }

        private Component Find(string name)
        {
            return names.FirstOrDefault(n => n.Value == name).Key
                ?? parts.FirstOrDefault(p => (p as ADXRibbonControl)?.Id == name || (Visible(p) && string.Equals((p as ADXRibbonButton)?.Caption ?? (p as ADXCommandBarButton)?.Caption, name, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ArgumentException("No control " + name);
        }

        private void Click(Component control)
        {
            if (control is ADXCommandBarButton button)
                button.RaiseClick();
            else if (control is ADXRibbonButton ribbonButton)
                ribbonButton.RaiseOnClick(Context(ribbonButton));
            else
                throw new ArgumentException(names[control] + " is not a button");
        }

        /// <summary>What the ribbon hands a callback: the selection for a context menu, else the window the control shows in.</summary>
        private object Context(ADXRibbonButton button)
        {
            var explorer = app.ActiveExplorer();
            if (parts.OfType<ADXRibbonContextMenu>().Any(menu => menu.Controls.Contains(button)))
                return explorer.Selection;
            var inspector = app.ActiveInspector();
            return inspector != null && (button.Ribbons & ADXRibbons.msrOutlookExplorer) == 0 ? (object)inspector : explorer;
        }

        private object Item(string entryId)
        {
            return app.Session.GetItemFromID(entryId.Length == 8 ? app.Session.DefaultStore.StoreID + entryId : entryId);
        }

        private Outlook.MAPIFolder Folder(string path)
        {
            var folder = app.Session.DefaultStore.GetRootFolder();
            foreach (var name in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                folder = folder.Folders[name];
            return folder;
        }

        private void Select(List<object> items)
        {
            var explorer = app.ActiveExplorer();
            if (app.ActiveInspector() != null)
                explorer.Activate();
            explorer.CurrentFolder = (Outlook.MAPIFolder)((Outlook.MailboxItem)items[0]).Parent;
            explorer.ClearSelection();
            items.ForEach(explorer.AddToSelection);
        }

        /// <summary>An inline reply in the reading pane: a saved draft to the sender (send it with its entry id).</summary>
        private void Reply(Outlook.MailItem mail)
        {
            inlineResponse = (Outlook.MailItem)app.CreateItem(Outlook.OlItemType.olMailItem);
            inlineResponse.To = mail.SenderEmailAddress;
            inlineResponse.Subject = "RE: " + mail.Subject;
            inlineResponse.Save();
            Console.WriteLine("host: reply " + inlineResponse.EntryID);
            events.RaiseExplorerInlineResponseEx(inlineResponse, app.ActiveExplorer());
        }

        private void Send(Outlook.MailItem mail)
        {
            mail.Send();
            if (mail == inlineResponse)
            {
                inlineResponse = null;
                events.RaiseExplorerInlineResponseCloseEx(app.ActiveExplorer());
            }
        }

        private void Quit()
        {
            if (quitting)
                return;
            quitting = true;
            Step("AddinBeginShutdown", module.RaiseAddinBeginShutdown);
            Step("Quit", app.RaiseQuit);
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Quit();
            base.OnFormClosing(e);
        }
    }
}
