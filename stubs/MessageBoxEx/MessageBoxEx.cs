// Stand-in for the Utils.MessageBoxEx dialog library, with only the members the panel calls: a
// plain modal dialog with a caption, a text, colours, an icon and the buttons added in order;
// Show(owner) returns the name of the pressed button.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Utils.MessageBoxEx
{
    public enum MessageBoxExButtons { Ok, Cancel, Yes, No, OkInfo }

    public enum MessageBoxExIcon { Question, Exclamation, Information, Stop }

    public static class MessageBoxExManager
    {
        /// <summary>
        /// The name is ignored and every call gives a new box, whereas the real manager keeps boxes
        /// by name.
        /// </summary>
        public static MessageBoxEx CreateMessageBox(string name)
        {
            return new MessageBoxEx();
        }
    }

    public class MessageBoxEx
    {
        readonly Form form = new Form();
        readonly Label label = new Label();
        readonly FlowLayoutPanel buttons = new FlowLayoutPanel();
        readonly PictureBox picture = new PictureBox();

        public MessageBoxEx()
        {
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MinimizeBox = form.MaximizeBox = false;
            form.ClientSize = new Size(380, 140);
            picture.SetBounds(12, 12, 32, 32);
            label.SetBounds(56, 12, 312, 80);
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 40;
            form.Controls.AddRange(new Control[] { picture, label, buttons });
        }

        public string Caption { get { return form.Text; } set { form.Text = value; } }
        public string Text { get { return label.Text; } set { label.Text = value; } }
        public Color TextColor { get { return label.ForeColor; } set { label.ForeColor = value; } }
        public Color BackgroundColor { get { return form.BackColor; } set { form.BackColor = value; } }
        /// <summary>
        /// This is only stored: no save-response check box is shown, unlike the real dialog.
        /// </summary>
        public bool AllowSaveResponse { get; set; }
        public string SaveResponseText { get; set; }

        public MessageBoxExIcon Icon
        {
            set
            {
                Icon icon = value == MessageBoxExIcon.Question ? SystemIcons.Question
                    : value == MessageBoxExIcon.Exclamation ? SystemIcons.Exclamation
                    : value == MessageBoxExIcon.Information ? SystemIcons.Information : SystemIcons.Error;
                picture.Image = icon.ToBitmap();
            }
        }

        public void AddButton(MessageBoxExButtons button)
        {
            Button b = new Button();
            b.Text = button.ToString();
            b.Tag = button;
            b.Click += (s, e) => { form.Tag = b.Tag; form.Close(); };
            buttons.Controls.Add(b);
        }

        public string Show(IWin32Window owner)
        {
            form.ShowDialog(owner);
            return form.Tag == null ? string.Empty : form.Tag.ToString();
        }
    }
}
