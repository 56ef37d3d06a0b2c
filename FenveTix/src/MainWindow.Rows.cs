/*
 * Defines the nested data holders the main window keeps for branches, files, folders, commits,
 * remotes, plan entries, diff lines, projects and steps. Each is a mutable field bag, a positional
 * record or an init-only property set, and only ProjectItem carries logic: it maps a layer name to
 * one of its folders and translates its title.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using FenveTix.Core;
using FenveTix.Views;

namespace FenveTix;

public partial class MainWindow : Window
{
    private sealed class BranchRow
    {
        public string Name = "";
        public string Kind = "";
        public string Head = "";
        public string Line = "";
        public string Note = "";
        public string NoteKind = "";
        public bool Current;
        public bool Merged;
        public int Ahead;
        public int Behind;
        public GitRef Ref;
    }

    private sealed class FileRow
    {
        public string Key = "";
        public string Path = "";
        public string Group = "";
        public char Letter;
        public bool Staged;
        /// <summary>
        /// Size, Add and Del start at -1, a value no real size or line count takes, so a row never
        /// filled in differs from an empty file or a change of zero lines.
        /// </summary>
        public long Size = -1;
        public int Add = -1;
        public int Del = -1;
        public string Head = "";
        public bool Up;
        public bool Out;
        public string OutReason = "";
        public bool IsDir;
        public DateTime? Modified;
    }

    private sealed record DiffLine(string Kind, string Old, string New, string Text);

    private sealed class FolderRow
    {
        public string Path = "";
        public string Name = "";
        public string Layer = "";
        public string Project = "";
        public bool Up;
        public bool Drive;
        public bool Git;
        public DateTime? Modified;
    }

    private sealed class CommitRow
    {
        /// <summary>
        /// Starts as a fresh GitCommit, so Commit is not null on a new row.
        /// </summary>
        public GitCommit Commit = new();
        public GraphRow Graph;
        public int Width;
    }

    private sealed record PlanRow(string Action, string Path, string Why);

    private sealed class ProjectItem
    {
        public string Id = "";
        public string Title = "";
        public string Source = "";
        public string Mirror = "";
        public string Docs = "";
        public string Profile = "";
        /// <summary>
        /// Defaults to "main" when no branch is set.
        /// </summary>
        public string Branch = "main";
        public Dictionary<string, (bool Present, string Kind, string Parent)> Layers = new();

        /// <summary>
        /// Computed through Lang.T on every read rather than stored.
        /// </summary>
        public string Name => Lang.T(Title);

        /// <summary>
        /// Any other layer, null included, falls to the discard arm: Folder("source"), Folder("")
        /// and Folder(null) all return Source.
        /// </summary>
        public string Folder(string layer) => layer switch
        {
            "mirror" => Mirror,
            "docs" => Docs,
            _ => Source,
        };
    }

    private sealed class Step
    {
        public string Name { get; init; } = "";
        public Launch Launch { get; init; } = new();
        public string Shown { get; init; } = "";
        public string What { get; init; } = "";
        public string Undo { get; init; } = "";
        public string Where { get; init; } = "";
        public bool Quiet { get; init; }
        /// <summary>
        /// Both callbacks are optional and may be left null.
        /// </summary>
        public Action<int, string>? Read { get; init; }
        public Action<int>? Done { get; init; }
    }

    private sealed class RemoteRow
    {
        public string Name = "";
        public string Fetch = "";
        public string Push = "";
        public string Kind = "";
        public string Provider = "";
        /// <summary>
        /// Null means no distance is known, which differs from (0, 0), a known even state.
        /// </summary>
        public (int ahead, int behind)? Distance;
    }
}
