/*
 * Drives Board through its protected mouse handlers, reached by the MouseBoard subclass, and
 * checks dragging, click-to-swap, deselecting, the grid size and the shuffle at start. Each board
 * starts on a plain 100 x 100 bitmap, and the Moved and Solved events with the Moves and Placed
 * counters show the outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Norreto.Tests
{
    public class BoardTests
    {
        // A 420 x 420 board shows a square picture in (10, 10, 400, 400); with 2 pieces the grid
        // is one row of two slots.
        private class MouseBoard : Board
        {
            public MouseBoard() { Size = new Size(420, 420); }
            /// <summary>
            /// Slot 0 is hit at (110, 210) and slot 1 at (310, 210): each slot is 200 wide from x =
            /// 10, so 10 + 100 + 200 * slot is its middle, and y = 210 is the middle of the single
            /// row.
            /// </summary>
            private static MouseEventArgs At(int slot) { return new MouseEventArgs(MouseButtons.Left, 1, 110 + 200 * slot, 210, 0); }
            public void Press(int slot) { OnMouseDown(At(slot)); }
            public void Release(int slot) { OnMouseUp(At(slot)); }
            public void ClickSlot(int slot) { Press(slot); Release(slot); }
        }

        private static MouseBoard Started(int pieces)
        {
            var b = new MouseBoard();
            b.Start(new Bitmap(100, 100), pieces);
            return b;
        }

        [Fact]
        public void DraggingThePieceHomeSolvesThePictureAfterTheMove()
        {
            using (var b = Started(2))
            {
                var events = new List<string>();
                // Both events go into one list, so the order Moved before Solved is checked as
                // well.
                b.Moved += delegate { events.Add("moved " + b.Moves); };
                b.Solved += delegate { events.Add("solved " + b.Placed); };
                Assert.Equal(0, b.Placed);
                // A started 2-piece board is unsolved, so its two pieces sit in each other's
                // slots; dropping the piece of slot 0 on slot 1 swaps them and places both.
                b.Press(0);
                b.Release(1);
                Assert.Equal(new[] { "moved 1", "solved 2" }, events);
                Assert.Equal(2, b.Placed);
            }
        }

        [Theory]
        [InlineData(36, 6, 6)]
        [InlineData(12, 3, 4)]
        [InlineData(7, 1, 7)]
        [InlineData(1, 1, 1)]
        public void GridForIsTheNearestSquareThatHoldsEveryPiece(int pieces, int rows, int cols)
        {
            int r, c;
            // In every case rows times columns equals the count: 7 gives 1 x 7, not 3 x 3.
            Board.GridFor(pieces, out r, out c);
            Assert.Equal(new[] { rows, cols }, new[] { r, c });
        }

        [Fact]
        public void AStartedBoardIsNotSolved()
        {
            // The shuffle is random, so twenty starts are checked.
            for (int i = 0; i < 20; i++)
                using (var b = Started(4))
                {
                    Assert.True(b.Placed < 4);
                    Assert.Equal(0, b.Moves);
                }
        }

        [Fact]
        public void ClickingTwoPiecesSwapsThem()
        {
            using (var b = Started(2))
            {
                b.ClickSlot(0);
                // The first click only selects a piece and counts no move.
                Assert.Equal(0, b.Moves);
                b.ClickSlot(1);
                Assert.Equal(1, b.Moves);
                Assert.Equal(2, b.Placed);
            }
        }

        [Fact]
        public void ASecondClickOnTheSamePieceDeselectsIt()
        {
            using (var b = Started(2))
            {
                b.ClickSlot(0);
                b.ClickSlot(0);
                // After the deselect, clicking slot 1 merely selects it, so nothing moves and
                // nothing is placed.
                b.ClickSlot(1);
                Assert.Equal(0, b.Moves);
                Assert.Equal(0, b.Placed);
            }
        }
    }
}
