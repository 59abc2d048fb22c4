/*
 * Lays out its visible children end to end along Orientation and shows one at a time. Offset
 * shifts the whole strip, and clipping hides the other children. MeasureOverride sizes the panel
 * to the selected child plus Padding. ArrangeOverride places every child one after another and
 * records each padded size in ChildMeasurements, which GetOffset sums to find where a child
 * starts. Show, ShowNext and ShowPrevious run a storyboard that eases Offset, and if needed Width
 * and Height, toward the target child. When it completes it sets SelectedIndex, and the change
 * callback then pins Offset to its final value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using JallaBex.Support;

namespace JallaBex.UI.Controls
{
  public class MagicPager : Panel
  {
    /// <summary>
    /// Clipping is what keeps the children outside the current page from being drawn.
    /// </summary>
    public MagicPager()
    {
      ClipToBounds = true;
      // Filled by ArrangeOverride, so it is empty until the first arrange pass.
      ChildMeasurements = new List<Size>();
    }

    /// <summary>
    /// Position of the child strip along Orientation, in layout units. It holds zero or a negative
    /// value, so children before the selected one sit outside the clip.
    /// </summary>
    public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            "Offset",
            typeof(double),
            typeof(MagicPager),
            new FrameworkPropertyMetadata(
                0.0d,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange)
    );

    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            "Orientation",
            typeof(Orientation),
            typeof(MagicPager),
            new FrameworkPropertyMetadata(
                Orientation.Horizontal,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange)
    );

    public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register(
            "Padding",
            typeof(Thickness),
            typeof(MagicPager),
            new FrameworkPropertyMetadata(
                default(Thickness),
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange)
    );

    /// <summary>
    /// Index into the non-collapsed children only. Changing it re-runs measure and arrange and
    /// calls SelectedIndex_Changed.
    /// </summary>
    public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
            "SelectedIndex",
            typeof(int),
            typeof(MagicPager),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
                SelectedIndex_Changed)
    );

    /// <summary>
    /// Padded arranged size of each visible child, by the same index that SelectedIndex uses.
    /// </summary>
    private List<Size> ChildMeasurements;
    /// <summary>
    /// Collapsed children are skipped, so this matches the positions used by measure and arrange.
    /// </summary>
    public UIElement SelectedItem => Children
                                      .Cast<UIElement>()
                                      .Where(c => c.Visibility != Visibility.Collapsed)
                                      .ElementAt(SelectedIndex);

    public event EventHandler<EventArgs> AfterChange;
    /// <summary>
    /// Raised from Animate before any movement starts, with the child being left as the sender.
    /// </summary>
    public event EventHandler<EventArgs> BeforeChange;

    public double Offset
    {
      get { return (double)GetValue(OffsetProperty); }
      set { SetValue(OffsetProperty, value); }
    }

    public Orientation Orientation
    {
      get { return (Orientation)GetValue(OrientationProperty); }
      set { SetValue(OrientationProperty, value); }
    }

    public Thickness Padding
    {
      get { return (Thickness)GetValue(PaddingProperty); }
      set { SetValue(PaddingProperty, value); }
    }

    public int SelectedIndex
    {
      get { return (int)GetValue(SelectedIndexProperty); }
      set { SetValue(SelectedIndexProperty, value); }
    }

    /// <summary>
    /// Moves the strip directly to the new index. For example, with recorded widths 400 and 400,
    /// index 2 gives an offset of 800 and Offset becomes -800.
    /// </summary>
    private static void SelectedIndex_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
      MagicPager pager = (MagicPager)obj;
      pager.AfterChange.Raise(pager, EventArgs.Empty);
      var offset = pager.GetOffset((int)e.NewValue);
      // An animation's value overrides the local value. Removing the Offset animation first is
      // what lets the assignment below take effect.
      pager.BeginAnimation(OffsetProperty, null);
      pager.Offset = -offset;
    }

    /// <summary>
    /// The desired size comes from the selected child alone. For example, a 200x80 child with a
    /// padding of 10 on every side asks for 220x100.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
      List<UIElement> children = Children?
                                  .Cast<UIElement>()
                                  .Where(c => c.Visibility != Visibility.Collapsed)
                                  .ToList();
      if (children == null)
        return new Size(0, 0);

      // Children are measured in the space left inside Padding, and never less than zero.
      var childSize = DeflateSize(availableSize, Padding);
      var padding = CollapseThickness(Padding);
      Size result = new Size();

      for (int i = 0; i < children.Count; i++)
      {
        UIElement child = children[i];
        child.Measure(childSize);
        var size = child.DesiredSize;

        // Every visible child is measured, but only the selected one contributes to the result.
        if (i == SelectedIndex)
        {
          if (Orientation == Orientation.Horizontal)
          {
            result.Width = size.Width + padding.Width;
            result.Height = Math.Max(result.Height, size.Height + padding.Height);
          }
          else
          {
            result.Width = Math.Max(result.Width, size.Width + padding.Width);
            result.Height = size.Height + padding.Height;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Children are placed one after another, starting from the shifted origin, and each occupies a
    /// slot of its own padded size.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
      List<UIElement> children = Children?
                                  .Cast<UIElement>()
                                  .Where(c => c.Visibility != Visibility.Collapsed)
                                  .ToList();
      if (children == null)
        return finalSize;

      // Shifting the starting rectangle by Offset is what scrolls the strip.
      var rect = new Rect(finalSize);
      if (Orientation == Orientation.Horizontal)
        rect.Offset(Offset, 0);
      else
        rect.Offset(0, Offset);

      for (int i = 0; i < children.Count; i++)
      {
        UIElement child = children[i];
        // For example, a desired size of 200x80 with a padding of 10 gives 220x100. The line below
        // then replaces the width, so in a 400-wide panel the slot is 400x100.
        var size = InflateSize(child.DesiredSize, Padding);

        //size of the control wins
        size.Width = finalSize.Width;

        //record the size of this child for animation later
        if (ChildMeasurements.Count > i)
          ChildMeasurements[i] = size;
        else
          ChildMeasurements.Add(size);

        rect.Width = size.Width;
        rect.Height = size.Height;

        // The child gets the slot minus Padding. In the example, that is a 380x80 rectangle placed
        // 10 in from the slot's corner.
        var arrangeRect = DeflateRect(rect, Padding);
        child.Arrange(arrangeRect);

        // Advancing by the slot size makes each next child start where the previous one ends.
        if (Orientation == Orientation.Horizontal)
          rect.Offset(rect.Width, 0);
        else
          rect.Offset(0, rect.Height);
      }

      return finalSize;
    }

    public void Show(int index)
    {
      // Range is checked against visible children only.
      Argument.VerifyRange(nameof(index), index, 0, Children.Cast<UIElement>().Count(c => c.Visibility != Visibility.Collapsed) - 1, "Index out of range.");
      // The step is relative. With SelectedIndex 1 and index 3 it is +2, and an equal index starts
      // no animation.
      int offsetIndex = index - SelectedIndex;
      if (offsetIndex != 0)
        Animate(offsetIndex);
    }

    /// <summary>
    /// Steps one child back from the current one.
    /// </summary>
    public void ShowPrevious()
    {
      Animate(-1);
    }

    public void ShowNext()
    {
      Animate(+1);
    }

    /// <summary>
    /// Animates from the current child to the one offsetIndex steps away. SelectedIndex is only
    /// updated once the storyboard completes.
    /// </summary>
    private void Animate(int offsetIndex)
    {
      var from = Children[SelectedIndex];
      BeforeChange.Raise(from, EventArgs.Empty);
      // Forcing a layout pass refreshes ChildMeasurements before the target's size and offset are
      // read below.
      InvalidateMeasure();
      UpdateLayout();

      var sb = new Storyboard();
      // This handler is added first, so the index changes at completion, and its callback then
      // fixes Offset without the animation.
      sb.Completed += delegate { SelectedIndex = SelectedIndex + offsetIndex; };

      var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
      var duration = TimeSpan.FromMilliseconds(350);

      // The target's recorded size drives the width and height animations, so the panel grows or
      // shrinks to fit the incoming child.
      var size = ChildMeasurements[SelectedIndex + offsetIndex];
      var offset = GetOffset(SelectedIndex + offsetIndex);
      var dalOffset = new DoubleAnimation
      {
        EasingFunction = ease,
        Duration = duration,
        From = Offset,
        To = -offset
      };
      Storyboard.SetTargetProperty(dalOffset, new PropertyPath(OffsetProperty));
      Storyboard.SetTarget(dalOffset, this);
      sb.Children.Add(dalOffset);

      // The size is only animated when it differs, which avoids a redundant animation.
      if (ActualWidth != size.Width)
      {
        var dalWidth = new DoubleAnimation
        {
          EasingFunction = ease,
          Duration = duration,
          From = ActualWidth,
          To = size.Width
        };
        Storyboard.SetTargetProperty(dalWidth, new PropertyPath(WidthProperty));
        Storyboard.SetTarget(dalWidth, this);
        // Removing the width animation at the end returns Width to its non-animated value.
        sb.Completed += delegate { BeginAnimation(WidthProperty, null); };
        sb.Children.Add(dalWidth);
      }

      if (ActualHeight != size.Height)
      {
        var dalHeight = new DoubleAnimation
        {
          EasingFunction = ease,
          Duration = duration,
          From = ActualHeight,
          To = size.Height
        };
        Storyboard.SetTargetProperty(dalHeight, new PropertyPath(HeightProperty));
        Storyboard.SetTarget(dalHeight, this);
        // Same as for the width: the height animation is released when the storyboard completes.
        sb.Completed += delegate { BeginAnimation(HeightProperty, null); };
        sb.Children.Add(dalHeight);
      }

      sb.Begin();
    }

    /// <summary>
    /// Sums opposite sides. For example, a padding of (5,10,5,10) gives a Size of (10,20).
    /// </summary>
    private static Size CollapseThickness(Thickness thickness)
    {
      return new Size(
              thickness.Left + thickness.Right,
              thickness.Top + thickness.Bottom);
    }

    /// <summary>
    /// Moves the rectangle in by the left and top edges and shrinks it by both sides, keeping the
    /// width and height at zero or more.
    /// </summary>
    private static Rect DeflateRect(Rect rect, Thickness thickness)
    {
      return new Rect(
                  rect.Left + thickness.Left,
                  rect.Top + thickness.Top,
                  Math.Max(0.0, rect.Width - thickness.Left - thickness.Right),
                  Math.Max(0.0, rect.Height - thickness.Top - thickness.Bottom));
    }

    private static Size DeflateSize(Size size, Thickness thickness)
    {
      return new Size(
                  Math.Max(0, size.Width - thickness.Left - thickness.Right),
                  Math.Max(0, size.Height - thickness.Top - thickness.Bottom));
    }

    /// <summary>
    /// Adds both sides of the thickness to each dimension.
    /// </summary>
    private static Size InflateSize(Size size, Thickness thickness)
    {
      return new Size(
          size.Width + thickness.Left + thickness.Right,
          size.Height + thickness.Top + thickness.Bottom);
    }

    /// <summary>
    /// Returns the start of the child at index as the sum of the recorded widths (horizontal) or
    /// heights (vertical) of all earlier children. Index 0 gives 0.
    /// </summary>
    private Double GetOffset(int index)
    {
      if (ChildMeasurements == null)
        return 0;

      double result = 0;
      for (int i = 0; i < index; i++)
      {
        Size size = ChildMeasurements[i];
        if (Orientation == Orientation.Horizontal)
          result += size.Width;
        else
          result += size.Height;
      }
      return result;
    }
  }
}
