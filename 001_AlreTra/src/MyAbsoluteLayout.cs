/*
 * AbsoluteLayout that places each child with the base class's non-public ComputeLayoutForRegion,
 * looked up by reflection per instance, then shifts it by the layout origin.
 */
using System.Reflection;
using Xamarin.Forms;

namespace AlreTra
{
  public class MyAbsoluteLayout : AbsoluteLayout
  {
    private readonly MethodInfo _computeLayout;

    public MyAbsoluteLayout()
    {
      _computeLayout = typeof(AbsoluteLayout).GetTypeInfo().GetDeclaredMethod("ComputeLayoutForRegion");
    }

    protected override void LayoutChildren(double x, double y, double width, double height)
    {
      foreach (var child in Children)
      {
        Rectangle r = (Rectangle)_computeLayout.Invoke(null, new object[] { child, new Size(width, height) });

        r.X += x;
        // Each child lands one extra unit lower than the base placement.
        r.Y += y + 1;

        child.Layout(r);
      }
    }
  }
}
