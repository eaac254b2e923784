/*
 * Drives real gate windows: buttons are clicked from a Shown handler while ShowDialog runs, and a
 * subclass feeds synthetic mouse events straight to the protected handlers. The last test checks
 * the form's Region at a point near a corner.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// One test at a time: a gate's Continue must not meet the licence server stand-in of another test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GhostTask.Tests
{
    // These show real windows, so they need a display (xvfb-run -a, see README).
    public class GateFormTests
    {
        /// <summary>
        /// Single throws when no button, or more than one, has this caption, so a renamed or
        /// duplicated button fails here.
        /// </summary>
        private static Button ButtonOf(Form form, string text) =>
            form.Controls.OfType<Button>().Single(b => b.Text == text);

        [Fact]
        public void ExitWhileContinueWaitsClosesWithCancel()
        {
            using (var gate = new GateForm())
            {
                gate.Shown += (s, e) =>
                {
                    ButtonOf(gate, "Continue").PerformClick();
                    // Exit comes straight after Continue, before anything Continue started can
                    // finish, so ShowDialog must still return Cancel.
                    ButtonOf(gate, "Exit").PerformClick();
                };

                Assert.Equal(DialogResult.Cancel, gate.ShowDialog());
            }
        }

        [Fact]
        public void OnlyALeftButtonDragMovesTheWindowByThePointersOffset()
        {
            using (var gate = new DraggedGate())
            {
                gate.Show();
                Point start = gate.Location;

                // A move with no button held must leave the window where it was.
                gate.MovePointer(MouseButtons.None, new Point(60, 35));
                Assert.Equal(start, gate.Location);

                gate.Press(new Point(50, 40));
                gate.MovePointer(MouseButtons.Left, new Point(60, 35));
                // Pressing at (50,40) and moving to (60,35) is an offset of (+10,−5), which the
                // location must take on.
                Assert.Equal(new Point(start.X + 10, start.Y - 5), gate.Location);
            }
        }

        [Fact]
        public void PaintedRegionRoundsTheCornersWithTheFullRadius()
        {
            using (var gate = new GateForm())
            {
                gate.Show();
                gate.Refresh();

                // Outside a corner of radius 20, inside one of radius 10.
                Assert.False(gate.Region.IsVisible(5, 5));
            }
        }

        private class DraggedGate : GateForm
        {
            /// <summary>
            /// The handlers are called directly, so no pointer or input focus is needed.
            /// </summary>
            public void Press(Point at) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0));

            public void MovePointer(MouseButtons buttons, Point to) => OnMouseMove(new MouseEventArgs(buttons, 0, to.X, to.Y, 0));
        }
    }
}
