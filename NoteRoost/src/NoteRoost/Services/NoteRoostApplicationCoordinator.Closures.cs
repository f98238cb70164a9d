/*
 * Nested helper classes hold the state that the coordinator's callbacks need. One refills a
 * workspace tab's breadcrumbs, subnotes, versions and asset paths from data that has already been
 * loaded. One saves moved-file evidence for a context. If that save succeeds, it updates the
 * in-memory context on the UI thread, and it clears the pending-update marker either way. One
 * matches temporary target resolutions by context id. One saves a note snapshot between a recovery
 * write and a recovery clear, and may first store a pre-edit version.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NoteRoost.ViewModels;
using Roost.Core.FileIdentity;
using Roost.Core.Models;
using Roost.Core.Persistence;

namespace NoteRoost.Services;

public sealed partial class NoteRoostApplicationCoordinator : IAsyncDisposable
{
    private sealed partial class jj
    {
        /// <summary>
        /// Clears each tab collection before refilling it, so calling this more than once never
        /// duplicates entries.
        /// </summary>
        internal void cqa()
        {
            cpz.tab.Breadcrumbs.Clear();
            foreach (var crumb in breadcrumbs)
                cpz.tab.Breadcrumbs.Add(crumb);
            cpz.tab.Subnotes.Clear();
            // Subnotes follow the order of Subnote blocks in the derived document. Blocks without
            // a NoteId, and references whose note is not among the loaded children, are skipped.
            foreach (var reference in cpz.tab.LoadDerivedDocument().Blocks.Where(block => block.Kind == RichTextBlockKind.Subnote && block.Payload.NoteId.HasValue))
            {
                var child = children.FirstOrDefault(item => item.Id == reference.Payload.NoteId);
                if (child is not null)
                    cpz.tab.Subnotes.Add(new WorkspaceSubnoteItemViewModel(child, reference.Id, child.ContentPreview, 0, cpz.cpu.OpenInWorkspaceSplitAsync, cpz.cpu.OpenCompactByIdAsync, cpz.cpx));
            }
            cpz.tab.Versions.Clear();
            foreach (var version in versions)
                cpz.tab.Versions.Add(new WorkspaceVersionViewModel(version, cpz.cpu.RestoreVersionAsync, cpz.cpu.RestoreVersionAsNewAsync, cpz.cpu.DeleteVersionAsync));
            cpz.tab.ReplaceAssetPaths(assets.Select(cpz.cpy));
            // Asset paths are replaced before the derived refresh, and metadata is marked loaded
            // only after every collection is filled.
            cpz.tab.RefreshDerived();
            cpz.tab.MarkMetadataLoaded();
            // Guid.Empty is used as the trace id when no operation id is set.
            NoteOpenTrace.Mark(cpz.operationId ?? Guid.Empty, "sibling-context-rebuild", 0L,
                ("breadcrumbCount", (object)cpz.tab.Breadcrumbs.Count), ("siblingCount", (object)cpz.tab.Subnotes.Count));
        }
    }

    private sealed class jo
    {
        public NoteRoostApplicationCoordinator cqi;
        public Guid contextId;
        public FileIdentitySnapshot newEvidence;
        public System.Action cqj;
        public System.Func<bool> cqk;
        /// <summary>
        /// A failed persist is logged, not rethrown, so the in-memory evidence stays unchanged
        /// unless the store reports success.
        /// </summary>
        internal async Task cql()
        {
            bool persisted = false;
            try
            {
                persisted = await cqi._attachments
                    .TryUpdateFileEvidenceAsync(contextId, newEvidence)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                cqi._log.Write(
                    $"Failed to persist moved/renamed file evidence for Context {contextId:D}; " +
                    "the previous durable path/evidence was left untouched.",
                    ex);
            }

            if (persisted)
            {
                // The context update runs through RunOnUi only when the store returned true.
                cqi.RunOnUi(cqm);
            }

            // Always clear the in-flight bookkeeping so a later path fix can update evidence again.
            cqi.RunOnUi(cqn);
        }

        internal void cqm()
        {
            if (cqi._contexts.TryGetValue(contextId, out ContextInfo ctx))
            {
                // The record is copied with only FileEvidence changed. If the context is gone,
                // nothing is replaced, but the log line is still written.
                cqi._contexts[contextId] = ctx with { FileEvidence = newEvidence };
            }
            cqi._log.Write(
                $"File continuity: Context {contextId:D} evidence updated to its " +
                "newly-proven current path.");
        }

        internal bool cqn()
        {
            // Removing the id lets a later path fix queue another evidence update for this
            // context.
            return cqi._pendingEvidenceUpdates.Remove(contextId);
        }
    }

    private sealed class ju
    {
        public System.Guid contextId;
        public System.Func<TemporaryTargetResolution, bool> cqy;
        internal bool cqz(TemporaryTargetResolution entry)
        {
            // Matches entries whose resolution belongs to the captured context id.
            return entry.Resolution.ContextId == contextId;
        }
    }

    private sealed class jv
    {
        public NoteRoostApplicationCoordinator cra;
        public RoostNote snapshot;
        public GeneralNoteViewModel note;
        public System.Action crb;
        /// <summary>
        /// The recovery copy is written before the database session and cleared only after commit,
        /// so a failure in between leaves the recovery copy in place.
        /// </summary>
        internal async Task crc(CancellationToken cancellationToken)
        {
            await cra._workspacePersistence.WriteRecoveryAsync(snapshot, cancellationToken).ConfigureAwait(false);
            IRoostDataSession session = await cra._store.OpenSessionAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            await using var _ = session;
            RoostNote? current = await session.Notes.GetAsync(snapshot.Id, cancellationToken).ConfigureAwait(false);
            // A pre-edit version is considered only when the stored note exists and its format,
            // text or formatted content differs from the snapshot. A missing note goes straight to
            // UpdateAsync.
            if (current is not null &&
                (current.ContentFormat != snapshot.ContentFormat ||
                 current.Text != snapshot.Text ||
                 current.FormattedContent != snapshot.FormattedContent))
            {
                NoteVersion? latest = (await session.NoteVersions.ListForNoteAsync(snapshot.Id, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
                // For example, if the first listed version was created 20 minutes ago, no version
                // is added; if it was created 45 minutes ago, or none exists, the current stored
                // content is saved as a version.
                if (latest is null || latest.CreatedUtc < DateTimeOffset.UtcNow.AddMinutes(-30))
                {
                    await session.NoteVersions.AddAsync(new NoteVersion
                    {
                        NoteId = current.Id, CreatedUtc = DateTimeOffset.UtcNow, Reason = NoteVersionReason.BeforeEditingSession,
                        Label = "Before editing session", ContentFormat = current.ContentFormat,
                        TextProjection = current.Text, FormattedContent = current.FormattedContent
                    }, cancellationToken).ConfigureAwait(false);
                    // Keeps this note's version history to at most 50 entries after each addition.
                    await session.NoteVersions.TrimAsync(snapshot.Id, 50, cancellationToken).ConfigureAwait(false);
                }
            }
            await session.Notes.UpdateAsync(snapshot, cancellationToken).ConfigureAwait(false);
            await session.CommitAsync(cancellationToken).ConfigureAwait(false);
            await cra._workspacePersistence.ClearRecoveryAsync(snapshot.Id, cancellationToken).ConfigureAwait(false);
            cra.RunOnUi(crd);
        }

        internal void crd()
        {
            // Runs on the UI thread after the recovery clear, resolving the pending recovery entry
            // and reporting the save as successful.
            cra.Home.ResolvePendingRecoveryNote(snapshot.Id);
            note.ReportSaveSuccess();
        }
    }
}
