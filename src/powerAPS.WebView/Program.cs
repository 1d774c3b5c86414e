/*
 * Shows WebViewWindow as a modal dialog on an STA main thread; the process ends when the window
 * closes.
 */
using System;

namespace powerAPS.WebView
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            new WebViewWindow().ShowDialog();
        }
    }
}
