using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
    /// <summary>Files the sessions to a new thread in the given change branch, named by the user.</summary>
    private bool AssignSessions(List<SessionInfo> sessions,WorkProduct product)
    {
        // Gives "1 session" or, for three, "3 sessions".
        string count=$"{sessions.Count} {(sessions.Count==1?"session":"sessions")}";
        // Sessions must be non-empty; the suggested name is the first session's title.
        string? name=Ask($"Name of a new thread in {product.Name} for {count}:",sessions[0].Title);
        // Null means the user cancelled, and nothing has been changed yet.
        if(name is null)return false;
        // The thread's folder comes from the first session only, e.g. "/a" when the sessions run
        // in "/a" and "/b".
        WorkThread thread=new(){Name=name,Folder=sessions[0].Cwd};
        product.Threads.Add(thread);
        foreach(SessionInfo session in sessions)workIndex.Assign(session.Id,thread);
        AfterApply(sessions);
        return true;
    }

    /// <summary>Moves the threads into the given change branch, taking each out of wherever it was.</summary>
    private void MoveThreads(List<WorkThread> threads,WorkProduct product)
    {
        foreach(WorkThread thread in threads)
        {
            // Threads already in the target are skipped, so none is added twice.
            if(!product.Threads.Contains(thread))
            {
                // The thread is removed from every change branch in every code base, so it ends up
                // in exactly one.
                foreach(WorkArea area in workIndex.Areas)
                    foreach(WorkProduct other in area.Products)other.Threads.Remove(thread);
                product.Threads.Add(thread);
            }
        }

        SaveIndex();
        RefreshTree(null,false);
        // With no owning code base the name is null and the note shows an empty code base name.
        WorkArea? owner=workIndex.Areas.FirstOrDefault(a=>a.Products.Contains(product));
        SetStatus($"{threads.Count} {(threads.Count==1?"thread":"threads")} moved to {owner?.Name} › {product.Name}.");
    }

    private ContextMenuStrip? TreeMenu(TreeNode? node)
    {
        ContextMenuStrip menu=new();
        object? tag=node?.Tag;
        if(tag is null)menu.Items.Add("Add code base…",null,(_,_)=>AddCodebase());
        else if(tag is WorkArea area)
        {
            menu.Items.Add("New change branch…",null,(_,_)=>AddProduct());
            menu.Items.Add("Default folder "+(area.DefaultFolder.Length>0?Transcripts.FriendlyFolder(area.DefaultFolder):"(not set)")+"…",null,(_,_)=>PickAreaFolder(area));
            menu.Items.Add("Rename…",null,(_,_)=>RenameSelected(area));
            menu.Items.Add("Delete",null,(_,_)=>DeleteSelected(area));
        }
        else if(tag is WorkProduct product)
        {
            menu.Items.Add("Add thread…",null,(_,_)=>AddThread(productOverride: product));
            menu.Items.Add("Rename…",null,(_,_)=>RenameSelected(product));
            menu.Items.Add("Delete",null,(_,_)=>DeleteSelected(product));
        }
        else if(tag is WorkThread thread)
        {
            foreach ((ThreadState state,string label)in new[]{(ThreadState.InProgress,"Mark In progress"),
                (ThreadState.WaitingOnYou,"Mark Waiting on you"),(ThreadState.Finished,"Mark Finished")})
            {
                ThreadState chosen=state;
                ToolStripMenuItem item=new(label,null,(_,_)=>SetThreadState(thread,chosen)){Checked=thread.State==chosen};
                menu.Items.Add(item);
            }

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Folder "+(thread.Folder.Length>0?Transcripts.FriendlyFolder(thread.Folder):"(not set)")+"…",null,(_,_)=>PickFolder(thread));
            ThreadFolderItem(menu,"Windows Explorer",FolderFor(thread));
            // One-click targets: the folders of the sessions filed to this thread.
            List<(string Path,int Count)>folders=FoldersOf(thread).Where(x=>x.Path.Length>0).ToList();
            if(folders.Count>0)
            {
                ToolStripMenuItem target=new($"Folders of this thread's sessions ({folders.Count})");
                // A count is shown only when more than one session shares the folder.
                foreach((string path,int count)in folders)
                    target.DropDownItems.Add(path+(count>1?$" ({count})":""),null,(_,_)=>OpenFolder(path));
                menu.Items.Add(target);
            }

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(MoveToMenu([],ChosenThreads(thread)));
            menu.Items.Add("Rename…",null,(_,_)=>RenameSelected(thread));
            menu.Items.Add("Delete",null,(_,_)=>DeleteSelected(thread));
        }
        else if(tag is SessionInfo)
        {
            // A multiple selection counts only when this node is part of it; otherwise the
            // menu acts on this session alone.
            List<SessionInfo>chosen=SelectedSessions().DistinctBy(i=>i.Id).ToList();
            // Duplicates by Id collapse to their first entry, and this check compares by reference
            // with this node's own object. Chosen is never empty after this line.
            if(!chosen.Any(i=>ReferenceEquals(i,tag)))chosen=[(SessionInfo)tag];

            // For one session the label reads "Open in a new window" when it already has a page,
            // "Open here" otherwise.
            menu.Items.Add(chosen.Count<=1?(PageOf(((SessionInfo)tag).Id)is not null?"Open in a new window":"Open here"):$"Open these ({chosen.Count})",null,(_,_)=>OpenSessions(chosen));
            if(chosen.Count==1)menu.Items.Add("Rename…",null,(_,_)=>RenameSessions(chosen));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(MoveToMenu(chosen,[]));
            // Give the selected sessions one new thread in a change branch.
            ToolStripMenuItem giveMove=new("Give this session a thread");
            foreach(WorkArea codebase in workIndex.Areas)foreach(WorkProduct branch in codebase.Products)
                giveMove.DropDownItems.Add(codebase.Name+" › "+branch.Name+"…",null,(_,_)=>AssignSessions(chosen,branch));
            // Disabled when no code base has any change branch.
            giveMove.Enabled=giveMove.DropDownItems.Count>0;
            menu.Items.Add(giveMove);
            // Offered only when the session is already filed to a thread.
            if(workIndex.ThreadOf(((SessionInfo)tag).Id)is not null)menu.Items.Add("Give it a fresh thread…",null,(_,_)=>AssignFreshThread(tag));
            menu.Items.Add(new ToolStripSeparator());
            ThreadFolderItem(menu,"Windows Explorer",((SessionInfo)tag).Cwd);
            menu.Items.Add("Remove from codebase",null,(_,_)=>RemoveSessions(chosen));
        }
        else if(tag is not string)return null;

        // The same toggles on every node's right-click menu - finding a session to work on in
        // the ordering tabs is the same question whatever the node is.
        if(node is not null)
        {
            // When the right-clicked node is part of the tree selection, every selected node
            // counts; otherwise only this node. The label reads "Show" only when every one of
            // these ids is already in hiddenKeys.
            List<string>ids=tree.IsNodeSelected(node)?[.. tree.SelectedNodes.Select(KeyOf)]:[KeyOf(node)];
            bool allHidden=ids.All(hiddenKeys.Contains);
            // String-tagged nodes reach here with an empty menu, so the separator is left out to
            // avoid a leading one.
            if(menu.Items.Count>0)menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add((allHidden?"Show in Last user input, Newest and Recent":"Hide in Last user input, Newest and Recent")+(ids.Count>1?$" ({ids.Count})":""),null,(_,_)=>ToggleHidden(node));
            if(node.Tag is SessionInfo||node.Tag is WorkThread)
            {
                // The grey and needs-input toggles use SelectedKeys rather than the tree
                // selection, with the same rule: the selection counts only when it holds this
                // node's id.
                List<string>greyIds=SelectedKeys().Contains(KeyOf(node))?SelectedKeys():[KeyOf(node)];
                string count=greyIds.Count>1?$" ({greyIds.Count})":"";
                menu.Items.Add((greyIds.All(greyedKeys.Contains)?"Don't grey in Last user input, Newest and Recent":"Grey in Last user input, Newest and Recent")+count,null,(_,_)=>ToggleRankGreyed(node));
                menu.Items.Add((greyIds.All(NeedsInput)?"Clear needs input":"Mark as needing input")+count,null,(_,_)=>ToggleNeedsInput(node));
                menu.Items.Add(readToggle.Text,null,(_,_)=>ToggleRead(node));
                // treeUndo[^1] is the last entry, and the item appears only when treeUndo is non-empty.
                if(treeUndo.Count>0)menu.Items.Add("Open in "+treeUndo[^1].Item1+"…",null,(_,_)=>RunLastFolderTarget(node));
            }
        }
        return menu;
    }

    // What the tree menu's items do, on the node it was opened on.
    private void PickAreaFolder(WorkArea area)
    {
        if(PickFolder(area.DefaultFolder) is not {} folder)return;
        area.DefaultFolder=folder;
        SaveWorkIndex();Build();
    }

    private void PickFolder(WorkThread thread)
    {
        if(PickFolder(thread.Folder) is not {} folder)return;
        thread.Folder=folder;
        SaveWorkIndex();Build();
    }

    private string? PickFolder(string current)
    {
        using FolderBrowserDialog pick=new(){SelectedPath=current};
        return pick.ShowDialog(this)==DialogResult.OK?pick.SelectedPath:null;
    }
    private void SetThreadState(WorkThread thread,ThreadState state)=>FilterByState(state,thread);
    private void RenameSessions(List<SessionInfo> chosen)=>RenameSession(chosen[0]);
    private void AssignFreshThread(object? tag)=>AddThread(tag as SessionInfo);
    private void RunLastFolderTarget(TreeNode node)=>treeUndo[^1].Run();
    private SessionPage? PageOf(string id)=>sessionPages.Values.FirstOrDefault(p=>p.SessionId==id);
    private List<string> SelectedKeys()=>[.. tree.SelectedNodes.Select(KeyOf)];
    private List<string> SelectedThreadKeys()=>[.. tree.SelectedNodes.Where(n=>n.Tag is WorkThread).Select(KeyOf)];
    private bool NeedsInput(string key)=>needsInputKeys.Contains(key);

    private void RemoveSessions(List<SessionInfo> chosen)
    {
        foreach(SessionInfo s in chosen)workIndex.ThreadOf(s.Id)?.Sessions.Remove(s.Id);
        SaveWorkIndex();Build();
    }

    private void ToggleRankGreyed(TreeNode node)=>ToggleKeys(node,greyedKeys,Module.ʘ(1891));

    private void ToggleNeedsInput(TreeNode node)=>ToggleKeys(node,needsInputKeys,null);

    /// <summary>Puts the node's keys (the selection's, when it holds the node) in the set, or takes them out when all are in.</summary>
    private void ToggleKeys(TreeNode node,HashSet<string> set,string? saveAs)
    {
        List<string> keys=SelectedKeys().Contains(KeyOf(node))?SelectedKeys():[KeyOf(node)];
        if(keys.All(set.Contains))set.ExceptWith(keys);else set.UnionWith(keys);
        if(saveAs!=null)SaveSet(saveAs,set);
        RefreshTree(null,false);
    }

    private void OpenInNewWindow(SessionInfo? session)
    {
        if(session is null)StartNewSession();else OpenSessions([session]);
    }
    private void SetStatus(string what,string state)=>SetStatus(what+": "+state);

    protected override bool ProcessCmdKey(ref Message msg,Keys keyData)
    {
        // Ctrl+F opens find in the active file tab's editor, otherwise in the active session;
        // F3 and Shift+F3 step through the session's matches.
        switch(keyData)
        {
            case Keys.Control|Keys.F:
                if(ActiveFile is {} file)file.OpenFind(false);
                else ActivePage.OpenFind();
                return true;
            case Keys.Control|Keys.B:ShowChats(split.Panel1Collapsed);return true;
            case Keys.Control|Keys.Shift|Keys.G:ShowChanges();return true;
            case Keys.Control|Keys.Shift|Keys.A:ShowArtifactsPanel();return true;
            case Keys.Control|Keys.Oemtilde:OpenTerminal(ActivePage,null);return true;
            case Keys.Control|Keys.Shift|Keys.P:OpenFolder(ActivePage.PageFolder);return true;
            case Keys.Control|Keys.O:OpenFileClick(this,EventArgs.Empty);return true;
            case Keys.Control|Keys.Shift|Keys.N:OpenInNewWindow(null);return true;
            // F3 is handled only when FindStep reports a step; otherwise the when clause fails and
            // the key falls through to the base handler, so F3 still reaches the focused control.
            case Keys.F3 when ActivePage.FindStep(1):return true;
            case Keys.Shift|Keys.F3 when ActivePage.FindStep(-1):return true;
        }

        return base.ProcessCmdKey(ref msg,keyData);
    }

    /// <summary>
    /// Fallback order: the page of the active dock panel, then activePage while it is not disposed, then
    /// mainPage.
    /// </summary>
    private SessionPage ActivePage=>dock.ActivePanel is {} panel&&sessionPages.TryGetValue(panel,out SessionPage? page)
        ? page
        : activePage is {IsDisposed:false}live?live:mainPage;

    /// <summary>Shows the changes panel, docked at the side the first time.</summary>
    private void ShowChanges()
    {
        FollowPage(ActivePage);
        if(changesDock.Visibility!=StratumDockVisibility.Visible)changesDock.Show();
        // Docking and width are applied only on the first show, so later calls leave the panel
        // where it now is.
        if(!changesDocked)
        {
            changesDock.DockTo(StratumDockingStyle.Left);
            // 460 logical pixels scale with DPI; at 150% this is 690 device pixels.
            changesDock.Width=LogicalToDeviceUnits(460);

            changesDocked=true;
            SetStatus("Changes","Ready");
        }
    }

    /// <summary>Points every visible side panel at the given session.</summary>
    private void FollowPage(SessionPage page)
    {
        changesPanel.Follow(page);
        if(connectorsDock.Visibility==StratumDockVisibility.Visible)connectorsPanel.Follow(page);
        if(pluginsDock.Visibility==StratumDockVisibility.Visible)pluginsPanel.Follow(page);
        if(remoteDock.Visibility==StratumDockVisibility.Visible)FollowRemote(page);
        if(artifactsDock.Visibility==StratumDockVisibility.Visible)artifactsPanel.Follow(page);
        if(worktreesDock.Visibility==StratumDockVisibility.Visible)worktreesPanel.Follow(page.PageFolder);
        if(ciDock.Visibility==StratumDockVisibility.Visible)ciPanel.Follow(page);
        ShowChoices();
    }

    /// <summary>Shows the AI chat links panel - the first time as a tab beside the changes panel
    /// when that is docked, otherwise docked at the side.</summary>
    private void ShowConnectors()
    {
        if(connectorsDock.Visibility!=StratumDockVisibility.Visible)connectorsDock.Show();
        if(!connectorsDocked)
        {
            // Only a visible changes panel that is docked, not floating, takes the connectors
            // panel as a tab.
            if(changesDock.Visibility==StratumDockVisibility.Visible&&changesDock.FloatForm is null)connectorsDock.DockAsTab(changesDock);
            else
            {
                connectorsDock.DockTo(StratumDockingStyle.Left);
                connectorsDock.Width=LogicalToDeviceUnits(460);
            }

            connectorsDocked=true;
            SetStatus("Connectors","Ready");
        }
        dock.ActivePanel=connectorsDock;
        // When Follow returns false, the panel is refreshed directly instead.
        if(!connectorsPanel.Follow(ActivePage))connectorsPanel.RefreshAsync();
    }

    /// <summary>Shows the plugins panel - the first time as a tab beside the connectors or
    /// changes panel when one is docked, otherwise docked at the side.</summary>
    private void ShowPlugins()
    {
        if(pluginsDock.Visibility!=StratumDockVisibility.Visible)pluginsDock.Show();
        if(!pluginsDocked)
        {
            // Array order sets the preference: connectors first, then changes, each only when
            // visible and docked.
            StratumDockPanel? place=new[]{connectorsDock,changesDock}
                .FirstOrDefault(p=>p.Visibility==StratumDockVisibility.Visible&&p.FloatForm is null);
            if(place is not null)pluginsDock.DockAsTab(place);
            else
            {
                pluginsDock.DockTo(StratumDockingStyle.Left);
                pluginsDock.Width=LogicalToDeviceUnits(460);
            }

            pluginsDocked=true;
            SetStatus("Plugins","Ready");
        }
        dock.ActivePanel=pluginsDock;
        if(!pluginsPanel.Follow(ActivePage))pluginsPanel.RefreshAsync();
    }

    internal string? LastBackgroundNote {get;private set;}
    internal string? LastBackgroundError {get;private set;}

    /// <summary>Remembers when the connector was last seen, and that it is not busy.</summary>
    private void RememberConnector(string key)=>backgroundSeen[key]=(DateTime.Now,false);
}
