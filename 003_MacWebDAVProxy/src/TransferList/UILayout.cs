/*
 * Static helpers that build single NSLayoutConstraint objects for Auto Layout in code. Each
 * follows view.attribute = multiplier * toView.attribute + constant, and callers add the returned
 * constraint to a view themselves.
 */
using System;
using AppKit;

namespace MacWebDAVProxy.TransferList
{
    public class UILayout
    {
        public UILayout()
        {
        }


        /// <summary>
        /// There is no second item, so the constant is the fixed height and the multiplier has no
        /// second attribute to scale.
        /// </summary>
        public static NSLayoutConstraint CreateHeight(NSView view, nfloat height , double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Height, NSLayoutRelation.Equal, null, NSLayoutAttribute.NoAttribute, (nfloat)multiplier, height);
        }

        public static NSLayoutConstraint CreateWidth(NSView view, nfloat width, double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Width, NSLayoutRelation.Equal, null, NSLayoutAttribute.NoAttribute, (nfloat)multiplier, width);
        }

        /// <summary>
        /// Pins the same edge of both views; with constant 0 and multiplier 1 the edges coincide,
        /// as TransferTableCellView uses for all four sides. Left and Right do not flip in
        /// right-to-left layouts.
        /// </summary>
        public static NSLayoutConstraint SuperviewLeftAnchor(NSView view, NSView toView, double constant, double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Left, NSLayoutRelation.Equal, toView, NSLayoutAttribute.Left, (nfloat)multiplier, (nfloat)constant);
        }

        public static NSLayoutConstraint SuperviewRightAnchor(NSView view, NSView toView, double constant, double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Right, NSLayoutRelation.Equal, toView, NSLayoutAttribute.Right, (nfloat)multiplier, (nfloat)constant);
        }

        public static NSLayoutConstraint SuperviewTopAnchor(NSView view, NSView toView, double constant, double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Top, NSLayoutRelation.Equal, toView, NSLayoutAttribute.Top, (nfloat)multiplier, (nfloat)constant);
        }

        public static NSLayoutConstraint SuperviewBottomAnchor(NSView view, NSView toView, double constant, double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, toView, NSLayoutAttribute.Bottom, (nfloat)multiplier, (nfloat)constant);
        }

        /// <summary>
        /// Aligns the centers, with the multiplier fixed at 1.
        /// </summary>
        public static NSLayoutConstraint CreateCenterX(NSView view, NSView toView, double constant = 0)
        {
            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.CenterX, NSLayoutRelation.Equal, toView, NSLayoutAttribute.CenterX, 1f, (nfloat)constant);
        }

        public static NSLayoutConstraint CreateCenterY(NSView view, NSView toView, double constant = 0)
        {
            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.CenterY, NSLayoutRelation.Equal, toView, NSLayoutAttribute.CenterY, 1f, (nfloat)constant);
        }
        /// <summary>
        /// Places view to the right of toView: constant 8 gives view.Left = toView.Right + 8.
        /// </summary>
        public static NSLayoutConstraint RelateLeftAnchor(NSView view, NSView toView, double constant, double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Left, NSLayoutRelation.Equal, toView, NSLayoutAttribute.Right, (nfloat)multiplier, (nfloat)constant);
        }

        /// <summary>
        /// The constant is negated so a positive value still means a gap: constant 8 gives
        /// view.Right = toView.Left - 8, putting view 8 points to the left of toView.
        /// </summary>
        public static NSLayoutConstraint RelateRightAnchor(NSView view, NSView toView, double constant, double multiplier = 1)
        {

            return NSLayoutConstraint.Create
            (view, NSLayoutAttribute.Right, NSLayoutRelation.Equal, toView, NSLayoutAttribute.Left, (nfloat)multiplier, (nfloat)-constant);
        }
    }
}
