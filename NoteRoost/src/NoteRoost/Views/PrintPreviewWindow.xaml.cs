/*
 * Shows a flow document in a preview viewer and prints it through the standard print dialog under
 * a job name, detaching the viewer from the document when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using NoteRoost.Services;

namespace NoteRoost.Views;

public partial class PrintPreviewWindow : Window
{
    private readonly FlowDocument _document;
    private readonly string _jobName;

    public PrintPreviewWindow(FlowDocument document, string jobName)
    {
        InitializeComponent();

        _document = document ?? throw new ArgumentNullException(nameof(document));
        // A blank or whitespace job name falls back to the fixed default, which serves as both the
        // preview heading and the print job name.
        _jobName = string.IsNullOrWhiteSpace(jobName) ? "ClingNote Note" : jobName;
        PreviewTitle.Text = _jobName;
        Viewer.Document = _document;
        NativeWindowTheme.Apply(this);
    }

    private void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        System.Windows.Controls.PrintDialog dialog = new();
        if (!dialog.ShowDialog().GetValueOrDefault())
            return;

        var paginator = ((IDocumentPaginatorSource)_document).DocumentPaginator;
        // Pages are resized to the chosen printer's printable area, so the printed layout follows
        // the selected paper rather than the on-screen preview.
        paginator.PageSize = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        dialog.PrintDocument(paginator, _jobName);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // A FlowDocument can belong to only one viewer, so detaching it here lets the caller's
        // document be shown again elsewhere.
        Viewer.Document = null;
        base.OnClosed(e);
    }
}
