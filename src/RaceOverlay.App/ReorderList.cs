namespace RaceOverlay.App;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Threading = System.Windows.Threading;

// Vertical list you arrange by dragging a row's grip, or with Alt+Up and
// Alt+Down. While a row is lifted it shows at half opacity and a line marks
// where it will land. Escape cancels, and so does a release well outside
// the list.
internal sealed class ReorderList : Grid {
   /// <summary>
   /// Indexed by item, its position in the list it came in with; order maps each slot to an item.
   /// </summary>
   readonly Grid[] items;
   readonly Border[] grips;
   readonly StackPanel stack = new();
   readonly Func<Border> divider;
   int[] order;
   /// <summary>
   /// -1 while no row is lifted.
   /// </summary>
   int dragging = -1;
   // Takes and releases mouse capture on the grip a drag began on.
   internal Func<UIElement, bool> Capture = e => e.CaptureMouse();
   internal Action<UIElement> Release = e => e.ReleaseMouseCapture();
   UIElement? held;
   // How far past the list's edges a release still lands rather than cancels.
   const double Slack = 24;
   Window? window;

   // The line marking where the lifted row will land. Hit-transparent, so it
   // never sits between the cursor and the rows.
   internal Border Line { get; } = new() {
      Height = 2, VerticalAlignment = VerticalAlignment.Top,
      IsHitTestVisible = false, Visibility = Visibility.Collapsed,
      CornerRadius = new System.Windows.CornerRadius(1),
   };

   internal event Action<int, int>? Moved;

   internal ReorderList(IReadOnlyList<Border> rows, Func<Border> divider) {
      this.divider = divider;
      items = new Grid[rows.Count];
      grips = new Border[rows.Count];
      // rows arrange in the order they came in.
      order = Enumerable.Range(0, rows.Count).ToArray();
      Line.SetResourceReference(Border.BackgroundProperty, "Mark");
      for (var at = 0; at < rows.Count; at++) {
         // A copy per pass, because the handlers below would otherwise all share the loop counter
         // and see its final value.
         var item = at;
         rows[at].Padding = new System.Windows.Thickness(0, 10, 16, 10);
         var grip = grips[at] = Grip();
         // With a header of more than one child, the dots go to the top and
         // stay centred on the header's first line.
         if (rows[at].Child is StackPanel header && header.Children.Count > 1 &&
                  header.Children[0] is FrameworkElement first &&
                  grip.Child is FrameworkElement dots) {
            dots.VerticalAlignment = VerticalAlignment.Top;
            // The 10 matches the row's top padding. A 24-high first line with 16-high dots gives
            // 10 + 4 = 14; Max stops a shorter line from pulling the dots above the padding.
            first.SizeChanged += (_, _) =>
               dots.Margin = new System.Windows.Thickness(16,
                  10 + Math.Max(0, (first.ActualHeight - dots.Height) / 2), 14, 0);
         }
         var grid = items[at] = new Grid { Background = Brushes.Transparent };
         grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
         grid.ColumnDefinitions.Add(new ColumnDefinition());
         grip.MouseLeftButtonDown += (_, e) => {
            Grab(item);
            e.Handled = true;
         };
         grip.MouseMove += (_, e) => {
            if (dragging == item && e.LeftButton == MouseButtonState.Pressed)
               Hover(e.GetPosition(stack));
         };
         grip.MouseLeftButtonUp += (_, e) => {
            // A release on a grip that is not the lifted one only lets go of any capture left
            // over.
            if (dragging != item) { Free(); return; }
            Land(e.GetPosition(stack));
         };
         // Losing capture mid-drag cancels rather than leaving the row lifted.
         grip.LostMouseCapture += (_, _) => {
            if (dragging == item) Cancel();
         };
         grid.KeyDown += (_, e) => {
            var step = KeyStep(e.Key, e.SystemKey, e.KeyboardDevice.Modifiers);
            if (step == 0) return;
            Nudge(item, step);
            e.Handled = true;
         };
         Grid.SetColumn(rows[at], 1);
         grid.Children.Add(grip);
         grid.Children.Add(rows[at]);
      }
      Show(order);
      Children.Add(stack);
      Children.Add(Line);
   }

   internal int[] Order => order;
   internal bool IsDragging => dragging >= 0;

   internal Border GripOf(int item) => grips[item];

   internal static int KeyStep(Key key, Key systemKey, ModifierKeys modifiers) => modifiers switch {
      // Only with Alt held.
      _ when (modifiers & ModifierKeys.Alt) == 0 => 0,
      // With Alt held the arrow arrives as Key.System, the arrow itself in
      // systemKey.
      _ => (key == Key.System ? systemKey : key) switch {
         Key.Up => -1,
         Key.Down => 1,
         _ => 0,
      },
   };

   // Rebuilds the stack in the given order. Focus that was inside the list
   // is put back afterwards, so repeated key presses keep working.
   internal void Show(int[] newOrder) {
      // The constructor passes the current order, so the child count check is what lets that first
      // call build the stack.
      if (newOrder.AsSpan().SequenceEqual(order) && stack.Children.Count > 0)
         return; // no rebuild, no trouble
      var keep = Keyboard.FocusedElement as DependencyObject is { } focused &&
            IsAncestorOf(focused) ? (IInputElement)focused : null;
      order = newOrder.ToArray();
      stack.Children.Clear();
      for (var at = 0; at < order.Length; at++) {
         // Dividers go only between rows, and SlotAt walks order, so they never count as slots.
         if (at > 0) stack.Children.Add(divider());
         stack.Children.Add(items[order[at]]);
      }
      if (keep != null) Dispatcher.BeginInvoke(() => keep.Focus(), Threading.DispatcherPriority.Input);
   }

   internal void Nudge(int item, int step) {
      // The order is not changed here. Moved carries the target index, and nothing is raised for a
      // step past either end.
      var to = Array.IndexOf(order, item) + step;
      if (to >= 0 && to < order.Length) Moved?.Invoke(item, to);
   }

   internal void Grab(int item) {
      Begin(item);
      // held is set only when capture was taken, so Free only releases what this list captured.
      if (Capture(grips[item])) held = grips[item];
   }

   internal void Free() {
      var was = held;
      // Cleared before Release, because releasing raises LostMouseCapture, whose Cancel re-enters
      // End and Free and must find nothing left to release.
      held = null;
      if (was != null) Release(was);
   }

   internal void Begin(int item) {
      dragging = item;
      items[item].Opacity = 0.5;
      window = Window.GetWindow(this);
      // Hooked on the window so Escape reaches the list whichever element has focus. End unhooks
      // it.
      if (window != null) window.PreviewKeyDown += EscapeCancels;
   }

   // A point well outside the list: hovering there hides the line, and a
   // release there cancels the drag.
   bool Outside(Point p)
      => p.X < -Slack || p.X > stack.ActualWidth + Slack ||
         p.Y < -Slack || p.Y > stack.ActualHeight + Slack;

   internal void Hover(Point p) {
      if (dragging < 0) return;
      // The drag stays live and only the line hides, so coming back in shows it again.
      if (Outside(p)) { Line.Visibility = Visibility.Collapsed; return; }
      Hover(p.Y);
   }

   internal void Land(Point p) {
      if (Outside(p)) { Cancel(); return; }
      Land(p.Y);
   }

   internal void Hover(double y) {
      if (dragging < 0) return;
      var slot = SlotAt(y);
      // Slot can be order.Length, past the last row. It then clamps to the last row and marks that
      // row's bottom edge instead of its top, so with 3 rows, slot 3 puts the line under the
      // third.
      var row = items[order[Math.Min(slot, order.Length - 1)]];
      var under = row.TranslatePoint(
         new Point(0, slot < order.Length ? 0 : row.ActualHeight), stack).Y;
      // Minus 1 centres the 2-high line on the edge.
      Line.Margin = new System.Windows.Thickness(0, under - 1, 0, 0);
      Line.Visibility = Visibility.Visible;
   }

   internal int SlotAt(double y) {
      var slot = 0;
      foreach (var item in order) {
         var half = items[item].ActualHeight / 2;
         // Counts the rows whose middle lies above y. A y past the middles of the first two rows
         // but not the third gives slot 2.
         if (items[item].TranslatePoint(new Point(0, half), stack).Y < y) slot++;
      }
      return slot; // 0 before the first row, through to Count after the last
   }

   // The slot counts the lifted row too, so a slot past it is one less once
   // the row is taken out.
   internal void Land(double y) {
      var item = dragging;
      if (item < 0) return;
      // Slot and index are read before End, which clears dragging.
      var slot = SlotAt(y);
      var before = Array.IndexOf(order, item);
      // End runs before Moved, so a handler sees no drag in progress.
      End();
      // With 4 rows and the lifted one at index 1, slots 1 and 2 both give 1 and raise nothing,
      // while slot 3 gives 2.
      var to = slot > before ? slot - 1 : slot;
      if (to != before) Moved?.Invoke(item, to);
   }

   internal void Cancel() => End();

   // Escape cancels a drag; handled, so the window does not act on it as well.
   void EscapeCancels(object sender, KeyEventArgs e) {
      if (e.Key != Key.Escape || dragging < 0) return;
      Cancel();
      e.Handled = true;
   }

   void End() {
      if (window != null) window.PreviewKeyDown -= EscapeCancels;
      window = null;
      Free();
      if (dragging >= 0) items[dragging].Opacity = 1;
      dragging = -1;
      Line.Visibility = Visibility.Collapsed;
   }

   static Border Grip() {
      var dots = new UniformGrid { Columns = 2, Rows = 3, Width = 10, Height = 16,
         Margin = new System.Windows.Thickness(16, 0, 14, 0),
         VerticalAlignment = VerticalAlignment.Center };
      // Six dots, two across and three down.
      for (var at = 0; at < 6; at++) {
         var ellipse = new Ellipse { Width = 3, Height = 3 };
         ellipse.SetResourceReference(Shape.FillProperty, "TextTertiary");
         dots.Children.Add(ellipse);
      }
      // Transparent, not null, so the whole band takes the grab.
      var band = new Border { Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
      band.Child = dots;
      return band;
   }
}
