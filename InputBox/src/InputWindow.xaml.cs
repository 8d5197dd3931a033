/*
 * A modal input dialog that shows either a free-text box or a drop-down list and returns the
 * user's entry. The constructor that runs decides the mode by making one of the two controls
 * visible. The Input property, the OK handler and the load-time focus all check whether the text
 * box is visible, so that visibility is the one shared state that selects the mode. OK sets
 * DialogResult true only when Input is not null, empty or whitespace; otherwise OK, like Cancel,
 * sets it false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace InputBox
{
    /// <summary>
    /// InputWindow.xaml 的交互逻辑
    /// </summary>
    public partial class InputWindow : Window
    {
        public InputWindow(string title, string prompt)
        {
            InitializeComponent();
            this.comboInput.Visibility = Visibility.Hidden;
            this.textBoxInput.Visibility = Visibility.Visible;
            this.Title = title;
            this.labelPrompt.Content = prompt;
        }

        public InputWindow(string title, string prompt, int maxlength)
        {
            InitializeComponent();
            this.comboInput.Visibility = Visibility.Hidden;
            this.textBoxInput.Visibility = Visibility.Visible;
            this.Title = title;
            this.labelPrompt.Content = prompt;
            // A zero or negative maxlength leaves MaxLength at its default, so the text length
            // stays unlimited.
            if (maxlength > 0)
            {
                textBoxInput.MaxLength = maxlength;
            }
        }

        public InputWindow(string title, string prompt, List<string> selList)
        {
            InitializeComponent();
            this.comboInput.Visibility = Visibility.Visible;
            this.textBoxInput.Visibility = Visibility.Hidden;
            this.comboInput.ItemsSource = selList;
            this.Title = title;
            this.labelPrompt.Content = prompt;
        }
        public string Input
        {
            get
            {
                if (textBoxInput.Visibility == Visibility.Visible)
                {
                    return textBoxInput.Text;
                }
                else
                {
                    // With nothing selected, SelectedItem is null, so Input returns null in list
                    // mode.
                    return (string)comboInput.SelectedItem;
                }
            }
            set
            {
                if (textBoxInput.Visibility == Visibility.Visible)
                {
                    textBoxInput.Text = value;
                }
                else
                {
                    comboInput.SelectedItem = value;
                }

            }
        }
        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // A blank text entry or a missing selection gives the same false result as Cancel.
            if (string.IsNullOrWhiteSpace(Input))
            {
                this.DialogResult = false;
            }
            else
            {
                this.DialogResult = true;
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FocusManager.SetFocusedElement(this, textBoxInput.Visibility == Visibility.Visible ? textBoxInput : comboInput);
        }
    }
}
