/*
 * Static helpers that show open-file dialogs over an owner window and hand the chosen path to
 * HomeViewModel. The open and import helpers call the view model's async-named methods without
 * awaiting them. Locate & Relink loops, reopening the dialog at the last chosen file while the
 * view model answers RetryRequested, and stops on cancel or any other outcome. Its starting folder
 * comes from walking up the missing file's path to the nearest folder that still exists.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using Microsoft.Win32;

using NoteRoost.ViewModels;

namespace NoteRoost.Views
{
    internal static class FileActivationDialogs
    {
        public static void ShowOpenMarkdownDialog(Window owner, HomeViewModel home)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open Markdown File",
                Filter = "Markdown (*.md)|*.md|All files (*.*)|*.*",
                CheckFileExists = true,
            };

            // ShowDialog returns bool?, so both false and null are treated as a cancelled dialog.
            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            home.OpenMarkdownFileAsync(dialog.FileName);
        }

        public static void ShowImportFileDialog(Window owner, HomeViewModel home)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import File as Note",
                Filter = "Supported files|*.md;*.markdown;*.txt;*.log;*.sql;*.json;*.xml;*.yaml;*.yml;*.csv;*.ps1;*.py;*.js;*.ts;*.css;*.html;*.htm|"
                         + "Markdown (*.md;*.markdown)|*.md;*.markdown|"
                         + "Text and code files|*.txt;*.log;*.sql;*.json;*.xml;*.yaml;*.yml;*.csv;*.ps1;*.py;*.js;*.ts;*.css;*.html;*.htm|"
                         + "All files (*.*)|*.*",
                CheckFileExists = true,
            };

            if (dialog.ShowDialog(owner) != true)
            {
                return;
            }

            home.ImportFileAsNoteAsync(dialog.FileName);
        }

        public static string? PickNoteRoostBackup(Window owner, string initialDirectory)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Restore ClingNote backup",
                InitialDirectory = initialDirectory,
                Filter = "ClingNote backups (*.nrbackup)|*.nrbackup|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
            };

            // Null means the user closed the dialog without choosing a file.
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        public static async Task ShowLocateAndRelinkDialogAsync(Window owner, HomeViewModel home, FileLinkAttentionItem item)
        {
            var initialDirectory = ResolveLocateAndRelinkInitialDirectory(item.Path);
            // The file name box is pre-filled with the missing file's name; an empty or null path
            // leaves it blank.
            var initialFileName = string.IsNullOrEmpty(item.Path) ? null : Path.GetFileName(item.Path);

            while (true)
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Locate & Relink",
                    InitialDirectory = initialDirectory,
                    FileName = initialFileName,
                    Filter = "All files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false,
                };

                if (dialog.ShowDialog(owner) != true)
                {
                    return;
                }

                var selectedPath = dialog.FileName;
                // ConfigureAwait(true) resumes on the UI thread, which the loop needs because it
                // may build and show another dialog.
                var result = await home.LocateAndRelinkAsync(item.ContextId, selectedPath).ConfigureAwait(true);
                if (result.Outcome != FileLinkRelinkOutcome.RetryRequested)
                {
                    return;
                }

                // For example, picking C:\a\b.txt and getting RetryRequested reopens the dialog in
                // C:\a with b.txt filled in.
                initialDirectory = Path.GetDirectoryName(selectedPath);
                initialFileName = Path.GetFileName(selectedPath);
            }
        }

        internal static string ResolveLocateAndRelinkInitialDirectory(string? previousPath)
        {
            // For example, with C:\Docs\Old\note.md, if C:\Docs\Old is gone but C:\Docs exists,
            // C:\Docs is returned; GetDirectoryName of a root yields null, which ends the loop.
            for (var probe = string.IsNullOrWhiteSpace(previousPath) ? null : Path.GetDirectoryName(previousPath);
                 !string.IsNullOrEmpty(probe);
                 probe = Path.GetDirectoryName(probe))
            {
                if (Directory.Exists(probe))
                {
                    return probe;
                }
            }

            // Reached when the path is null or blank, or when no ancestor folder exists.
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }
}
