/*
 * Draws a picture cut into a rows-by-cols grid of tiles kept in a shuffled permutation, and lets
 * the user swap tiles by dragging one onto another or by clicking two in turn. Start sets the
 * picture and grid, shuffles, and resets the move count. The paint and mouse handlers then read
 * and change that permutation. Each swap raises Moved, and also raises Solved once every piece is
 * back in its own slot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Norreto
{
    internal class ImageInfo
    {
        public string Id;
        public object TitleRecord;
        public int[] PieceCounts;
        public Image Picture;
        /// <summary>
        /// Falls back to "Puzzle" when TitleRecord is not a dictionary or has no non-empty entry
        /// for Lang, "en" or "cs".
        /// </summary>
        public string Title { get { return App.Localize(TitleRecord, "Puzzle"); } }
    }
    internal class Board : Control
    {
        public event EventHandler Moved;
        public event EventHandler Solved;

        private Image picture;
        private int rows, cols;
        /// <summary>
        /// order[slot] is the piece drawn in that slot; both count row-major (slot = row * cols +
        /// col), so the puzzle is solved when order[i] == i for every i.
        /// </summary>
        private int[] order;
        /// <summary>
        /// Slot picked by a first click and waiting for a second click to swap with; -1 when none.
        /// </summary>
        private int selected = -1;
        private int dragFrom = -1;
        public int Moves { get; private set; }
        /// <summary>
        /// While true, the whole picture is painted instead of tiles and mouse input is ignored;
        /// assigning it does not repaint by itself.
        /// </summary>
        public bool ShowPreview;

        public Board()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.FromArgb(241, 245, 249);
            Cursor = Cursors.Hand;
        }

        // Grid with rows*cols == pieces, as close to a square as possible.
        public static void GridFor(int pieces, out int r, out int c)
        {
            // Starts at floor(sqrt) and steps down to the first divisor, so rows <= cols: 12
            // pieces give 3 x 4, while a prime such as 7 falls to 1 x 7.
            r = Math.Max(1, (int)Math.Floor(Math.Sqrt(pieces)));
            while (pieces % r != 0) r--;
            c = pieces / r;
        }

        public void Start(Image img, int pieces)
        {
            picture = img;
            GridFor(pieces, out rows, out cols);
            var rnd = new Random();
            order = new int[pieces];
            for (int i = 0; i < pieces; i++) order[i] = i;
            // Fisher–Yates shuffle, repeated while the result is still the identity so a game
            // never starts solved; with one piece the identity is unavoidable, so the pieces > 1
            // test ends the loop.
            do
            {
                for (int i = pieces - 1; i > 0; i--)
                {
                    int j = rnd.Next(i + 1);
                    int s = order[i]; order[i] = order[j]; order[j] = s;
                }
            } while (pieces > 1 && IsSolved());
            Moves = 0; selected = -1; dragFrom = -1;
            Invalidate();
        }

        private bool IsSolved()
        {
            for (int i = 0; i < order.Length; i++) if (order[i] != i) return false;
            return true;
        }

        /// <summary>
        /// Number of slots holding their own piece; 0 before the first Start.
        /// </summary>
        public int Placed
        {
            get
            {
                int n = 0;
                if (order != null)
                    for (int i = 0; i < order.Length; i++) if (order[i] == i) n++;
                return n;
            }
        }

        private Rectangle BoardRect()
        {
            if (picture == null) return Rectangle.Empty;
            float ratio = (float)picture.Width / picture.Height;
            int w = Width - 20, h = (int)(w / ratio);
            // Fits the picture's aspect ratio inside the control with a 10-pixel margin per side
            // and centres it. For example, an 820x620 control and a 4:3 picture give an 800x600
            // rectangle at (10, 10).
            if (h > Height - 20) { h = Height - 20; w = (int)(h * ratio); }
            return new Rectangle((Width - w) / 2, (Height - h) / 2, Math.Max(1, w), Math.Max(1, h));
        }

        // Slot under a point (or -1).
        private int SlotAt(Point p)
        {
            Rectangle r = BoardRect();
            if (order == null || !r.Contains(p)) return -1;
            // Scales the offset into a column index: with a board 800 wide and 4 columns, an
            // offset of 650 gives 650 * 4 / 800 = 3. The Min calls keep the result inside the
            // grid.
            int col = (p.X - r.X) * cols / r.Width;
            int row = (p.Y - r.Y) * rows / r.Height;
            return Math.Min(rows - 1, row) * cols + Math.Min(cols - 1, col);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (picture == null || order == null) return;
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            Rectangle br = BoardRect();
            if (ShowPreview)
            {
                g.DrawImage(picture, br);
                return;
            }
            // cw and ch are one tile's size in source-picture pixels, while dst is in board
            // pixels, so each DrawImage call also scales its tile.
            float cw = (float)picture.Width / cols;
            float ch = (float)picture.Height / rows;
            for (int slot = 0; slot < order.Length; slot++)
            {
                int piece = order[slot];
                RectangleF dst = new RectangleF(br.X + br.Width * (slot % cols) / (float)cols,
                    br.Y + br.Height * (slot / cols) / (float)rows,
                    br.Width / (float)cols, br.Height / (float)rows);
                // The piece's home cell in the picture: piece 5 in a 3-column grid comes from
                // column 2, row 1.
                RectangleF src = new RectangleF(cw * (piece % cols), ch * (piece / cols), cw, ch);
                g.DrawImage(picture, dst, src, GraphicsUnit.Pixel);
                using (var gridPen = new Pen(Color.FromArgb(120, 255, 255, 255), 1f))
                    g.DrawRectangle(gridPen, dst.X, dst.Y, dst.Width, dst.Height);
                // Highlights both a pending click selection and the slot being pressed, inset by 2
                // pixels so the 5-pixel border stays inside the tile.
                if (slot == selected || slot == dragFrom)
                    using (var selPen = new Pen(Color.FromArgb(67, 56, 202), 5f))
                        g.DrawRectangle(selPen, dst.X + 2, dst.Y + 2, dst.Width - 4, dst.Height - 4);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (ShowPreview) return;
            // A press off the board stores -1, which makes the matching release neither a drag nor
            // a click.
            dragFrom = SlotAt(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (ShowPreview || order == null) return;
            int to = SlotAt(e.Location);
            int from = dragFrom;
            dragFrom = -1;
            // Press and release on different slots is a drag swap and drops any selection. The
            // same slot is a click: the first click selects, clicking that slot again deselects,
            // and clicking another slot swaps it with the selection.
            if (from >= 0 && to >= 0 && to != from)
            {
                Swap(from, to);
                selected = -1;
            }
            else if (to >= 0 && to == from)
            {
                if (selected < 0) selected = to;
                else if (selected == to) selected = -1;
                else { Swap(selected, to); selected = -1; }
            }
            Invalidate();
        }

        private void Swap(int a, int b)
        {
            int t = order[a]; order[a] = order[b]; order[b] = t;
            // Every swap counts as a move, even when neither piece lands in place; Moved fires
            // before Solved, so both see the final count.
            Moves++;
            if (Moved != null) Moved(this, EventArgs.Empty);
            if (IsSolved() && Solved != null) Solved(this, EventArgs.Empty);
        }
    }
}
