/*
 * Shows GateForm as a modal dialog on an STA thread, then disposes it.
 */
using System;

namespace GhostTask
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            using (var gate = new GateForm())
            {
                gate.ShowDialog();
            }
        }
    }
}
