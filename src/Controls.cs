/*
 * The small controls Float builds its views from: a flat dark button, a bordered single-line input
 * field and the thumbnail chip of an uploaded image that carries the image's server id.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MemoFloat {
    internal sealed class FlatButton : Button {
        public FlatButton() {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Theme.TextPrimary;
            ForeColor = Color.White;
            Font = Theme.FSmall;
            Cursor = Cursors.Hand;
        }
    }

    /// <summary>
    /// A bordered panel around a borderless TextBox; built for a password, Box hides what is typed.
    /// </summary>
    internal sealed class Field : Panel {
        public readonly TextBox Box;

        public Field(bool password) {
            BackColor = Theme.Background;
            BorderStyle = BorderStyle.FixedSingle;
            Padding = new Padding(8, 7, 8, 0);
            Box = new TextBox {
                BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, Font = Theme.FInput,
                BackColor = Theme.Background, ForeColor = Theme.TextPrimary, UseSystemPasswordChar = password
            };
            Controls.Add(Box);
        }
    }

    /// <summary>
    /// Shows an uploaded image's thumbnail; Float removes the chip when it is clicked.
    /// </summary>
    internal sealed class ChipBox : PictureBox {
        public readonly string Id;

        public ChipBox(string id, Bitmap thumb) {
            Id = id;
            Image = thumb;
            Cursor = Cursors.Hand;
        }

        // The thumbnail belongs to the chip and goes with it.
        protected override void Dispose(bool disposing) {
            if (disposing && Image != null) Image.Dispose();
            base.Dispose(disposing);
        }
    }
}
