/*
 * Lets an element act as a title bar for its enclosing window: a left press drags the window and a
 * double click toggles between maximized and normal. A press on a maximized window sets _snap; the
 * next mouse move restores the window, centres its restored width under the cursor and resumes
 * dragging. Releasing the button clears the flag. The mouse handlers are added when the behavior
 * is attached and removed when it is detached.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    internal class DragWindowResizable : Behavior<FrameworkElement>
    {
        protected override void OnAttached()
        {
            AssociatedObject.MouseLeftButtonDown += OnMouseDown;
            AssociatedObject.MouseLeftButtonUp += OnMouseUp;
            AssociatedObject.MouseMove += OnMouseMove;
        }
        protected override void OnDetaching()
        {
            AssociatedObject.MouseLeftButtonDown -= OnMouseDown;
            AssociatedObject.MouseLeftButtonUp -= OnMouseUp;
            AssociatedObject.MouseMove -= OnMouseMove;
        }
        private Window GetWindow()
        {
            // First throws InvalidOperationException when no ancestor is a Window.
            return AssociatedObject.GetAncestors().OfType<Window>().First();
        }
        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Window window = GetWindow();
            if (e.ClickCount == 2)
            {
                window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            else
            {
                if (window.WindowState == WindowState.Maximized)
                    _snap = true;
                else
                    _snap = false;
                window.DragMove();
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (_snap)
            {
                _snap = false;
                Window window = GetWindow();
                var p = window.PointToScreen(e.MouseDevice.GetPosition(window));

                // Centres the restored width on the cursor, e.g. cursor at X 900 with a restored
                // width of 600 gives Left 600, so the cursor ends up in the middle of the top
                // edge.
                var x = p.X - window.RestoreBounds.Width * 0.5;
                window.Left = x;
                window.Top = p.Y;

                window.WindowState = WindowState.Normal;
                window.DragMove();
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _snap = false;
        }

        private bool _snap = false;
    }
}
