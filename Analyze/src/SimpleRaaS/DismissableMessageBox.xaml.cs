/*
 * Backs a yes/no dialog with a "don't ask again" checkbox; after it closes, callers read Continue
 * and DismissNextTime.
 */
namespace SimpleRaaS
{
    using System.Windows;

    internal partial class DismissableMessageBox
    {
        public bool DismissNextTime { get; set; }

        public bool Continue { get; set; }

        public string Text { get; set; }

        public string TitleText { get; set; }

        public DismissableMessageBox(string text, string titleText)
        {
            this.Continue = false;
            this.Text = text;
            this.TitleText = titleText;
            // Set before InitializeComponent so bindings in the markup resolve against this
            // object's properties.
            this.DataContext = this;
            this.InitializeComponent();
        }

        private void NoButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A null, indeterminate checkbox counts as unchecked.
            this.DismissNextTime = (this.DismissCheckBox.IsChecked.HasValue && this.DismissCheckBox.IsChecked.Value);
            this.Continue = false;
            this.Close();
        }

        private void YesButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.DismissNextTime = (this.DismissCheckBox.IsChecked.HasValue && this.DismissCheckBox.IsChecked.Value);
            this.Continue = true;
            this.Close();
        }
    }
}
