/*
 * Holds a rectangular block of sprites whose creation and layout are handed to a caller-supplied
 * function that takes the current array, a width and a height. The constructor calls it with null
 * to build the array. resize and Empty then call it again on the same array through refresh_size,
 * which ignores the returned array, so the function must update the existing sprites. refresh_size
 * lays the sprites out at the origin and then reapplies the set's X and Y offset.
 */
using System;
using System.Collections.Generic;

namespace PELRILOR.Drawing {
    public class SpriteSet_Rect : SpriteSet_Base {
        public Sprite[] _spriteArray;
        private int _width;
        private int _height;
        private Func<Sprite[],int,int, Sprite[]> resize_method;

        public SpriteSet_Rect(string name, Func<Sprite[],int,int, Sprite[]> reserve, int width, int height) {
            this.name = name;
            resize_method = reserve;
            // Every element is named, so the function must return a fully populated array.
            this._spriteArray = reserve(null, width, height);
            for (int i = 0; i < _spriteArray.Length; i++) {
                _spriteArray[i].name = $"{name}_{i}";
            }
            _width = width;
            _height = height;
            _size_dirty = true;
        }

        private string name;

        private bool _size_dirty;

        /// <summary>
        /// Always true here, so resize and Empty apply at once; _size_dirty then only matters for
        /// the refresh that update performs after construction.
        /// </summary>
        bool immediate_refresh = true;

        public override string ToString(){
            return name+" "+ base.ToString();
        }

        public void Empty(){
            _width = 0;
            _height = 0;
            if (immediate_refresh) {
                refresh_size();
            } else {
                _size_dirty = true;
            }
        }

        public void resize(int width, int height) {
            // Stops in the debugger if any sprite's bitmap is already disposed, before any size
            // changes.
            foreach (var item in _spriteArray) {

                if (item.bitmap.disposed) {
                    System.Diagnostics.Debugger.Break();
                }
            }
            if (_width != width || _height != height) {
                _width = width;
                _height = height;

                if (immediate_refresh) {
                    refresh_size();
                } else {
                    _size_dirty = true;
                }
            }
        }

        

        public override IEnumerable<Sprite> sprites => _spriteArray;

        private void update() {
            if (_size_dirty) {
                refresh_size();
                _size_dirty = false;
            }
        }

        private void refresh_size() {
            int old_x = _x;
            int old_y = _y;
            _x = 0;//setting _x and _y skips unneeded updates
            _y = 0;
            resize_method?.Invoke(_spriteArray, _width, _height);
            // Assigning through X and Y adds old_x and old_y to every sprite; e.g. a set at X =
            // 100 shifts the freshly laid-out sprites right by 100.
            X = old_x;
            Y = old_y;
        }
    }//Class SpriteSet_Rect
}//Namespace
