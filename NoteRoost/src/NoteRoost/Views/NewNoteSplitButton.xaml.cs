/*
 * Code-behind for the split button; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace NoteRoost.Views;

public partial class NewNoteSplitButton
{
    public NewNoteSplitButton()
    {
        InitializeComponent();
    }
}
