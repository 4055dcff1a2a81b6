/*
 * Builds Auto Layout constraints with short calls: fixed width and height, edge pinning against
 * another view, centring, and placing one view beside another. Each method only returns the
 * constraint; the caller must add it to a view, as TransferTableCellView does with AddConstraints.
 * Every constraint follows the rule that the first attribute equals the multiplier times the
 * second attribute plus the constant.
 */
using System;
using AppKit;

namespace MacWebDAVProxy.TransferList
{
    public class UILayout
    {
        /// <summary>
        /// Holds no state; every helper is static.
        /// </summary>
        public UILayout ()
        {
        }

        /// <summary>
        /// With no second item the height is simply the constant, so 33 gives a fixed height of 33
        /// points.
        /// </summary>
        public static NSLayoutConstraint CreateHeight(NSView view, nfloat height, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Height,
                                             NSLayoutRelation.Equal,
                                             null,
                                             NSLayoutAttribute.NoAttribute,
                                             (nfloat)multiplier,
                                             height);
        }

        /// <summary>
        /// With no second item the width is simply the constant, so 120 gives a fixed width of 120
        /// points.
        /// </summary>
        public static NSLayoutConstraint CreateWidth(NSView view, nfloat width, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Width,
                                             NSLayoutRelation.Equal,
                                             null,
                                             NSLayoutAttribute.NoAttribute,
                                             (nfloat)multiplier,
                                             width);
        }

        /// <summary>
        /// Sets the view's left edge to toView's left edge plus the constant, so 8 places it 8
        /// points right of toView's left edge. Left and Right are fixed directions and do not flip
        /// for right-to-left layouts.
        /// </summary>
        public static NSLayoutConstraint SuperviewLeftAnchor(NSView view, NSView toView, double constant, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Left,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.Left,
                                             (nfloat)multiplier,
                                             (nfloat)constant);
        }

        /// <summary>
        /// A positive constant puts the right edge beyond toView's right edge, so an inset needs a
        /// negative value such as −8.
        /// </summary>
        public static NSLayoutConstraint SuperviewRightAnchor(NSView view, NSView toView, double constant, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Right,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.Right,
                                             (nfloat)multiplier,
                                             (nfloat)constant);
        }

        /// <summary>
        /// Matches top edges plus the constant; with 0 the tops line up.
        /// </summary>
        public static NSLayoutConstraint SuperviewTopAnchor(NSView view, NSView toView, double constant, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Top,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.Top,
                                             (nfloat)multiplier,
                                             (nfloat)constant);
        }

        /// <summary>
        /// Matches bottom edges plus the constant; with 0 the bottoms line up.
        /// </summary>
        public static NSLayoutConstraint SuperviewBottomAnchor(NSView view, NSView toView, double constant, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Bottom,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.Bottom,
                                             (nfloat)multiplier,
                                             (nfloat)constant);
        }

        /// <summary>
        /// Centres the view horizontally on toView. The multiplier is fixed at 1, so the constant
        /// only shifts the centre.
        /// </summary>
        public static NSLayoutConstraint CreateCenterX(NSView view, NSView toView, double constant = 0.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.CenterX,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.CenterX,
                                             1,
                                             (nfloat)constant);
        }

        /// <summary>
        /// Centres the view vertically on toView, with the multiplier fixed at 1 as in
        /// CreateCenterX.
        /// </summary>
        public static NSLayoutConstraint CreateCenterY(NSView view, NSView toView, double constant = 0.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.CenterY,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.CenterY,
                                             1,
                                             (nfloat)constant);
        }

        /// <summary>
        /// Places the view to the right of toView: view.left = toView.right + constant, so 8 leaves
        /// an 8-point gap.
        /// </summary>
        public static NSLayoutConstraint RelateLeftAnchor(NSView view, NSView toView, double constant, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Left,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.Right,
                                             (nfloat)multiplier,
                                             (nfloat)constant);
        }

        /// <summary>
        /// Places the view to the left of toView. The constant is negated so a positive gap works
        /// as in RelateLeftAnchor: 8 gives view.right = toView.left − 8.
        /// </summary>
        public static NSLayoutConstraint RelateRightAnchor(NSView view, NSView toView, double constant, double multiplier = 1.0)
        {
            return NSLayoutConstraint.Create(view,
                                             NSLayoutAttribute.Right,
                                             NSLayoutRelation.Equal,
                                             toView,
                                             NSLayoutAttribute.Left,
                                             (nfloat)multiplier,
                                             -(nfloat)constant);
        }
    }
}
