/*
 * Wraps an XNA Rectangle in two mutable classes that add lower-case accessors, Vector2 and Point
 * views, edge setters and conversions. Rect passes every call through to its rectangle field.
 * ChangeAwareRect does the same but sets a public changed flag on each write made through its
 * members, so an owner can see when the rectangle moved or resized. Both convert implicitly to
 * Rectangle and explicitly from it, and each conversion copies the struct.
 */
using Microsoft.Xna.Framework;
using System;
namespace PELRILOR.Base
{
    /// <summary>
    /// Rect is a class, so two references to one instance share one rectangle, while the Rectangle
    /// struct inside is copied each time it is assigned or converted out.
    /// </summary>
    [Serializable]
    public class Rect : IEquatable<Rect>
    {
        /// <summary>
        /// Public so other code, including ChangeAwareRect, can copy the struct directly; Rectangle
        /// is a value type, so assigning it copies all four fields.
        /// </summary>
        public Microsoft.Xna.Framework.Rectangle _xna_rectangle;
        public Rect()
        {
            _xna_rectangle = new Microsoft.Xna.Framework.Rectangle(0, 0, 0, 0);
        }
        public Rect(int x, int y, int width, int height)
        {
            _xna_rectangle = new Microsoft.Xna.Framework.Rectangle(x, y, width, height);
        }
        public Rect(Microsoft.Xna.Framework.Rectangle xna_rectangle)
        {
            _xna_rectangle = xna_rectangle;
        }
         /// <summary>
         /// Copies the other rect's struct, so later changes to either instance do not reach the
         /// other.
         /// </summary>
         public Rect(Rect rect)
        {
            _xna_rectangle = rect._xna_rectangle;
        }
        /// <summary>
        /// Zeroes position and size, after which is_Empty is true and area is 0.
        /// </summary>
        public void empty()
        {
            _xna_rectangle.X = 0;
            _xna_rectangle.Y = 0;
            _xna_rectangle.Width = 0;
            _xna_rectangle.Height = 0;
        }
        public void set(int x, int y, int width, int height)
        {
            _xna_rectangle.X = x;
            _xna_rectangle.Y = y;
            _xna_rectangle.Width = width;
            _xna_rectangle.Height = height;
        }  
        public void set(Rect rect)
        {
            _xna_rectangle = rect._xna_rectangle;
        }
        public void set(Microsoft.Xna.Framework.Rectangle source)
        {
            _xna_rectangle = source;
        }

        public int width {
            get => _xna_rectangle.Width;
            set => _xna_rectangle.Width = value;
        }
        public int height {
            get => _xna_rectangle.Height;
            set => _xna_rectangle.Height = value;
        }
        public int x {
            get => _xna_rectangle.X;
            set => _xna_rectangle.X = value;
        }
        public int y
        {
            get => _xna_rectangle.Y;
            set => _xna_rectangle.Y = value;
        }
        /// <summary>
        /// Offset moves the position by x and y; Inflate, per XNA Rectangle.Inflate, moves the
        /// top-left out by x and y and grows width by 2x and height by 2y.
        /// </summary>
        public void Offset(int x, int y) => _xna_rectangle.Offset(x, y);
        public void Inflate(int x, int y) => _xna_rectangle.Inflate(x, y);

        public Microsoft.Xna.Framework.Vector2 Pos => new Microsoft.Xna.Framework.Vector2(_xna_rectangle.X, _xna_rectangle.Y);

        public Microsoft.Xna.Framework.Vector2 Size => new Microsoft.Xna.Framework.Vector2(_xna_rectangle.Width, _xna_rectangle.Height);
        /// <summary>
        /// Built from Rectangle.Center, an integer Point, so halves are dropped: x 0 with width 5
        /// gives a centre x of 2, not 2.5.
        /// </summary>
        public Microsoft.Xna.Framework.Vector2 Center => 
            new Microsoft.Xna.Framework.Vector2(_xna_rectangle.Center.X, _xna_rectangle.Center.Y);

        public Microsoft.Xna.Framework.Point iPos => _xna_rectangle.Location;
        public Microsoft.Xna.Framework.Point iSize => new Microsoft.Xna.Framework.Point(_xna_rectangle.Width, _xna_rectangle.Height);

        /// <summary>
        /// Returns a copy, so changing the returned Rectangle leaves this Rect unchanged.
        /// </summary>
        public static implicit operator Microsoft.Xna.Framework.Rectangle(Rect rect)
        {
            return rect._xna_rectangle;
        }

        public int area => _xna_rectangle.Width * _xna_rectangle.Height;
        /// <summary>
        /// Only an exact zero counts as empty; a negative width or height is not empty and gives a
        /// negative area.
        /// </summary>
        public bool is_Empty => _xna_rectangle.Width == 0 || _xna_rectangle.Height == 0;

        /// <summary>
        /// Setting right keeps X fixed and changes Width: with x 10, setting right to 30 makes
        /// width 20.
        /// </summary>
        public int right {
            get => _xna_rectangle.Right;
            set => _xna_rectangle.Width = value - _xna_rectangle.X;
        }

        /// <summary>
        /// Setting bottom likewise keeps Y and changes Height to value - Y.
        /// </summary>
        public int bottom {
            get => _xna_rectangle.Bottom;
            set => _xna_rectangle.Height = value - _xna_rectangle.Y;
        }

        /// <summary>
        /// Compares the four rectangle fields by value, not whether the two references are the same
        /// object.
        /// </summary>
        public bool Equals(Rect other)
        {
            return _xna_rectangle == other._xna_rectangle;
        }

        public override string ToString() {
            return _xna_rectangle.ToString();
        }

        public static explicit operator Rect(Microsoft.Xna.Framework.Rectangle v) {
            return new Rect(v);
        }

        /// <summary>
        /// Maps the top-left and bottom-right corners through the matrix and rebuilds the rect from
        /// them, truncating to int. Both corners are computed before any field is written, so the
        /// new width uses the old values: a scale of 2 turns (1,1,3,3) into corners (2,2) and
        /// (8,8), giving width and height 6.
        /// </summary>
        public void transform(Microsoft.Xna.Framework.Matrix draw_transform) {
            var pos = Microsoft.Xna.Framework.Vector2.Transform(new Microsoft.Xna.Framework.Vector2(x, y), draw_transform);
            var size = Microsoft.Xna.Framework.Vector2.Transform(new Microsoft.Xna.Framework.Vector2(x + width, y + height), draw_transform);

            x = (int)pos.X;
            y = (int)pos.Y;
            width = (int)(size.X - pos.X);
            height = (int)(size.Y - pos.Y);
        }

        /// <summary>
        /// Follows XNA Rectangle.Contains: the left and top edges are inside, the right and bottom
        /// edges are outside.
        /// </summary>
        public bool contains(Microsoft.Xna.Framework.Vector2 position) => _xna_rectangle.Contains(position);
        public bool contains(Microsoft.Xna.Framework.Point position) => _xna_rectangle.Contains(position);
    }


    /// <summary>
    /// Same wrapper as Rect, but every constructor starts with changed true, so a new instance
    /// counts as changed until its owner clears the flag.
    /// </summary>
    public class ChangeAwareRect
    {

        public Microsoft.Xna.Framework.Rectangle _xna_rectangle;
        /// <summary>
        /// Set by each write made through this class and never cleared here; writes made straight
        /// to _xna_rectangle bypass it.
        /// </summary>
        public bool changed;
        public ChangeAwareRect()
        {
            _xna_rectangle = new Microsoft.Xna.Framework.Rectangle(0, 0, 0, 0);
            changed = true;
        }
        public ChangeAwareRect(int x, int y, int width, int height)
        {
            _xna_rectangle = new Microsoft.Xna.Framework.Rectangle(x, y, width, height);
            changed = true;
        }
        public ChangeAwareRect(Microsoft.Xna.Framework.Rectangle xna_rectangle)
        {
            _xna_rectangle = xna_rectangle;
            changed = true;
        }
        public ChangeAwareRect(Rect rect)
        {
            _xna_rectangle = rect._xna_rectangle;
            changed = true;
        }
        public void empty()
        {
            _xna_rectangle.X = 0;
            _xna_rectangle.Y = 0;
            _xna_rectangle.Width = 0;
            _xna_rectangle.Height = 0;
            changed = true;
        }
        /// <summary>
        /// Marks changed even when the new values equal the old ones.
        /// </summary>
        public void set(int x, int y, int width, int height)
        {
            _xna_rectangle.X = x;
            _xna_rectangle.Y = y;
            _xna_rectangle.Width = width;
            _xna_rectangle.Height = height;
            changed = true;
        }
        public void set(Rect rect)
        {
            _xna_rectangle = rect._xna_rectangle;
            changed = true;
        }
        public void set(Microsoft.Xna.Framework.Rectangle source)
        {
            _xna_rectangle = source;
            changed = true;
        }

        public int width
        {
            get => _xna_rectangle.Width;
            set
            {
                _xna_rectangle.Width = value;
                changed = true;
            }
        }
        public int height
        {
            get => _xna_rectangle.Height;
            set
            {
                _xna_rectangle.Height = value;
                changed = true;
            }
        }
        public int x
        {
            get => _xna_rectangle.X;
            set
            {
                _xna_rectangle.X = value;
                changed = true;
            }
        }
        public int y
        {
            get => _xna_rectangle.Y;
            set
            {
                _xna_rectangle.Y = value;
                changed = true;
            }
        }
        /// <summary>
        /// Offset and inflate follow the XNA Rectangle methods of those names and always set
        /// changed.
        /// </summary>
        public void offset(int x, int y)
        {
            _xna_rectangle.Offset(x, y);
            changed = true;
        }
        public void inflate(int x, int y)
        {
            _xna_rectangle.Inflate(x, y);
            changed = true;
        }

        /// <summary>
        /// Like Rect.right, keeps X fixed and sets Width to value - X, then marks changed.
        /// </summary>
        public int right
        {
            get => _xna_rectangle.Right;
            set
            {
                _xna_rectangle.Width = value - _xna_rectangle.X;
                changed = true;
            }
        }

        /// <summary>
        /// Keeps Y fixed and sets Height to value - Y, then marks changed.
        /// </summary>
        public int bottom
        {
            get => _xna_rectangle.Bottom;
            set
            {
                _xna_rectangle.Height = value - _xna_rectangle.Y;
                changed = true;
            }
        }

        public Microsoft.Xna.Framework.Vector2 Pos => new Microsoft.Xna.Framework.Vector2(_xna_rectangle.X, _xna_rectangle.Y);
        public Microsoft.Xna.Framework.Vector2 Size => new Microsoft.Xna.Framework.Vector2(_xna_rectangle.Width, _xna_rectangle.Height);
        public Microsoft.Xna.Framework.Vector2 Center =>
            new Microsoft.Xna.Framework.Vector2(_xna_rectangle.Center.X, _xna_rectangle.Center.Y);

        /// <summary>
        /// Builds a new Point from X and Y, the same value as Rectangle.Location.
        /// </summary>
        public Microsoft.Xna.Framework.Point iPos => new Microsoft.Xna.Framework.Point(_xna_rectangle.X, _xna_rectangle.Y);
        public Microsoft.Xna.Framework.Point iSize => new Microsoft.Xna.Framework.Point(_xna_rectangle.Width, _xna_rectangle.Height);

        public static implicit operator Microsoft.Xna.Framework.Rectangle(ChangeAwareRect rect)
        {
            return rect._xna_rectangle;
        }

        public int area => _xna_rectangle.Width * _xna_rectangle.Height;
        public bool is_Empty => _xna_rectangle.Width == 0 || _xna_rectangle.Height == 0;

        /// <summary>
        /// Both Equals overloads compare only the rectangle fields; the changed flag plays no part.
        /// </summary>
        public bool Equals(Rect other)
        {
            return _xna_rectangle == other._xna_rectangle;
        }
        public bool Equals(ChangeAwareRect other)
        {
            return _xna_rectangle == other._xna_rectangle;
        }
        public override string ToString()
        {
            return _xna_rectangle.ToString();
        }

        /// <summary>
        /// Wraps a copy of the Rectangle in a new instance, which starts with changed true.
        /// </summary>
        public static explicit operator ChangeAwareRect(Microsoft.Xna.Framework.Rectangle v)
        {
            return new ChangeAwareRect(v);
        }
    }
}
