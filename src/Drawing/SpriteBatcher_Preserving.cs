/*
 * Keeps a long-lived list of sprite draw items ordered by SpriteComparer and renders it with
 * DrawBatch. DrawBatch walks the list in order, packs four vertices per visible item into a reused
 * vertex array, and issues an indexed triangle-list draw whenever the bitmap or the tone, color
 * flash or blend settings change between consecutive items. Items are added, removed and re-sorted
 * one at a time between frames, so the list must stay sorted for Add and sort_sprites to place
 * items correctly. The effect, its two techniques and an optional per-texture callback are shared
 * state that DrawBatch and updateActiveEffect switch between. SetupEffect replaces them,
 * ClearEffect restores the shared ToneColor effect, and resume does the same when the current
 * effect has been disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using PELRILOR.Base;
namespace PELRILOR.Drawing {
    public class SpriteBatcher_Preserving {

        private const int InitialBatchSize = 256;

        /// <summary>
        /// Defines draw order, kept sorted by SpriteComparer because Add binary-searches it and
        /// sort_sprites only swaps neighbours; it can hold invisible items, which DrawBatch skips.
        /// </summary>
        private readonly List<Sprite_DrawItem> _batchItemList;

        private readonly GraphicsDevice _device;
        /// <summary>
        /// Called with the new bitmap whenever the bound texture changes in DrawBatch; when no
        /// tone, flash or blend change accompanies it, a true result makes DrawBatch re-apply the
        /// current pass, otherwise the result is ignored.
        /// </summary>
        public Func<Texture2D, bool> textureDependentEffectSetup;

        /// <summary>
        /// Used by Add, sort_sprites and Sort, so it must be assigned before the first Add.
        /// </summary>
        internal Comparer<Sprite_DrawItem> SpriteComparer;

        /// <summary>
        /// Gives 5461 items per draw call; the highest vertex index in a chunk, 5461 * 4 = 21844,
        /// still fits in a short.
        /// </summary>
        private const int MaxBatchSize = short.MaxValue / 6; // 6 = 4 (vertices for an item) + 2 (triangles);

        private const int InitialVertexArraySize = 256;

        /// <summary>
        /// Caller transform times the orthographic matrix, built by prepareEffectForBatch;
        /// updateActiveEffect re-sends it each time it switches technique.
        /// </summary>
        private Matrix projection;

        private Effect effect;
        private EffectTechnique defaultTechnique;
        private EffectTechnique toneTechnique;
        public Viewport parent;
        #region Arrays allocated once and resized as needed



        /// <summary>
        /// Six entries per item describe two triangles over its four vertices; they depend only on
        /// the item's position, so they are written once and carried over when the array grows.
        /// </summary>
        private short[] _index;
        /// <summary>
        /// Scratch buffer rewritten for every draw call, holding four vertices per item in TL, TR,
        /// BL, BR order.
        /// </summary>
        private VertexPositionColorTexture[] _vertexArray;

        #endregion

        /// <summary>
        /// Starts with the shared ToneColor effect; placeHolderItem supplies default sprite
        /// settings for DrawBatch's first comparison.
        /// </summary>
        public SpriteBatcher_Preserving(GraphicsDevice device){
            _device = device;
            _batchItemList = new List<Sprite_DrawItem>(InitialBatchSize);

            // initialize the array buffers
            EnsureArrayCapacity(InitialVertexArraySize);

            effect = ToneColorEffect;

            setup_techniques();

            placeHolderItem = new Sprite_DrawItem();
        }


        /// <summary>
        /// Looks techniques up by name on whatever effect is current, so that effect must define
        /// Simple_Technique, ToneColor_Technique and an alphatreshold parameter.
        /// </summary>
        private void setup_techniques() {
                defaultTechnique =	effect.Techniques["Simple_Technique"];
            toneTechnique = effect.Techniques["ToneColor_Technique"];
            effect.Parameters["alphatreshold"].SetValue(0.09411765f);
        }

        /// <summary>
        /// Forwards resume to every draw item; if the current effect is disposed, it is replaced by
        /// ToneColor even when it came from SetupEffect, while the callback stays.
        /// </summary>
        public void resume(){
            foreach (var drawItem in _batchItemList){
                drawItem.resume();
            }
            if (effect.IsDisposed){

                effect = ToneColorEffect;
                setup_techniques();            
            }
        }


        /// <summary>
        /// Unlike the ToneColor path, no parameters such as alphatreshold are set here; the
        /// caller's effect must be ready to use.
        /// </summary>
        public void SetupEffect(Effect eff, EffectTechnique simpleTech, EffectTechnique toneColorTech, Func<Texture2D, bool> textureDependentEffectSetup){
            effect = eff;
            defaultTechnique = simpleTech;
            toneTechnique = toneColorTech;
            effect.CurrentTechnique = defaultTechnique;
            this.textureDependentEffectSetup = textureDependentEffectSetup;
        }


        #region Drawing

        /// <summary>
        /// Makes sure the array has the capacity to hold the specified number of sprites.
        /// </summary>
        /// <param name="numBatchItems"></param>
        private void EnsureArrayCapacity(int numBatchItems){
            // Six indices and four vertices per item; e.g. 256 items need 1536 indices and 1024
            // vertices.
            int neededCapacity = 6 * numBatchItems;

            if (_index != null && neededCapacity <= _index.Length){
                // If we have a valid index array and the new capacity is
                // not larger than its length, then there is no need to resize
                // either array.
                return;
            }

            // Create the index array.
            short[] index = new short[6 * numBatchItems];

            // Initialize the index array or copy over the existing data.
            int start = 0;
            // Growing keeps the filled entries and continues the pattern from the first new item;
            // e.g. going from 256 to 300 items writes only items 256 to 299.
            if (_index != null){
                _index.CopyTo(index, 0);
                start = _index.Length / 6;
            }

            for (int i = start; i < numBatchItems; i++){
                // Item i uses vertices 4i to 4i+3 as TL, TR, BL, BR, forming triangles (TL, TR,
                // BL) and (TR, BR, BL); for i = 2 the entries are 8, 9, 10, 9, 11, 10.
                index[i * 6 + 0] = (short)(i * 4 + 0);
                index[i * 6 + 1] = (short)(i * 4 + 1);
                index[i * 6 + 2] = (short)(i * 4 + 2);
                index[i * 6 + 3] = (short)(i * 4 + 1);
                index[i * 6 + 4] = (short)(i * 4 + 3);
                index[i * 6 + 5] = (short)(i * 4 + 2);
            }

            _index = index;

            // Resize the vertex array.
                _vertexArray = new VertexPositionColorTexture[numBatchItems * 4];
        }

        /// <summary>
        /// Draws with point-clamped sampling, no depth test, no culling and no extra transform.
        /// </summary>
        internal void DrawBatch(){            
            DrawBatch(SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, Matrix.Identity);
        }
        /// <summary>
        /// Submit all the batch items with specified parameters
        /// </summary>
        /// <param name="batchSampler"></param>
        /// <param name="depthStencilState"></param>
        /// <param name="rasterizerState"></param>
        /// <param name="transformMatrix"></param>
        public void DrawBatch(SamplerState batchSampler, DepthStencilState depthStencilState, RasterizerState rasterizerState, Matrix transformMatrix)
        {
            // The opening blend state comes from the first visible item in sort order, and is Normal
            // when there is none.
            SpriteBlend blend = _batchItemList.FirstOrDefault(i => i != null && i.visible)?.blend_type ?? SpriteBlend.Normal;

            var blendState = GraphicStates.SpriteBlend(blend);
                                
            // Remembered so updateActiveEffect can return to it after a Wrap-blended item.
            batchSampling = batchSampler;

            var samplerState = ( blend == SpriteBlend.Wrap ? GraphicStates.wrappingSampler : batchSampling);

            prepareEffectForBatch(blendState, 
                samplerState, 
                depthStencilState, 
                rasterizerState, effect,
                transformMatrix);

            // Starts from the plain technique; later switches happen only through
            // updateActiveEffect.
            effect.CurrentTechnique = defaultTechnique;
            effect.CurrentTechnique.Passes[0].Apply();

            int batches = 0;

            // Starting from default settings means the first visible item's tone, flash and blend
            // are compared against defaults.
            var item = placeHolderItem; //this just ensures that default sprite params are intentionally there

            // first item does not conserve an old item
            Sprite_DrawItem old = null;
                        
            int batchEnd;
            // Draw the batches
            for (int bi = 0; bi < _batchItemList.Count;  bi = batchEnd) {
                // Chunks of at most MaxBatchSize items, each ending in its own flush; e.g. 12000
                // items give chunks 0–5460, 5461–10921 and 10922–11999.
                batchEnd = Math.Min(_batchItemList.Count, bi + MaxBatchSize);

                int textureBatchStart = 0;
                int ti = 0;

                // Null at each chunk start, so the first visible item with a bitmap always begins
                // a new draw and binds its texture.
                Bitmap texture_batch = null;


                // Sized for the whole list, which covers every chunk.
                EnsureArrayCapacity(this._batchItemList.Count);

                // Draw the batches
                for (int ibi = bi; ibi < batchEnd; ibi++) {
                    if (ibi >= this._batchItemList.Count || this._batchItemList[ibi] == null) {  // Impossible?
                        continue;
                    }
                    if (!this._batchItemList[ibi].visible) {
                        continue;
                    }
                    old = item;
                    item = this._batchItemList[ibi];
                    // Settings are compared only when either neighbour has special effects, so a
                    // run of plain sprites never changes technique.
                    bool special_change = item.has_special_effect || old.has_special_effect;

                    if (special_change) {
                        special_change = item.color_effect != old.color_effect || item.tone != old.tone || item.blend_type != old.blend_type; 
                        //here the tone and blend-settings are directly compared and not kept as effect handles
                    }
                    // A change of bitmap, tone, flash or blend ends the current run; everything
                    // gathered so far is drawn with the old texture and effect state before
                    // anything switches.
                    bool set_special_effect = item.bitmap != texture_batch || special_change;
                    if (set_special_effect) {
                        batches++;
                        this.FlushVertexArray(textureBatchStart, ti);

                        bool texture_change = texture_batch != item.bitmap;
                        texture_batch = item.bitmap;
                        textureBatchStart = ti = 0;

                        // The callback's result is not needed here, because updateActiveEffect
                        // applies a pass in every case.
                        if (special_change){
                            if (texture_change) textureDependentEffectSetup?.Invoke(texture_batch);
                            // counter unnecessary refreshes
                            updateActiveEffect(item, old);
                        }

                        else if (texture_change && textureDependentEffectSetup != null && textureDependentEffectSetup(texture_batch)) {
                            // Only set the texture if the texture changed
                            effect.CurrentTechnique.Passes[0].Apply();
                        }

                        this._device.Textures[0] = texture_batch;
                    }

                    // Vertices are rebuilt only when the item marked them dirty, so unchanged
                    // sprites reuse vertices from earlier frames.
                    if (item.vertices_dirty_any){
                        item.Refresh();
                        item.vertices_dirty_any = false;
                    }

                    // This order has to match the index pattern built in EnsureArrayCapacity.
                    this._vertexArray[ti++] = item.vertexTL;
                    this._vertexArray[ti++] = item.vertexTR;
                    this._vertexArray[ti++] = item.vertexBL;
                    this._vertexArray[ti++] = item.vertexBR;

                   

                }

                batches++;
                // Flush whatever is left in the batch.
                this.FlushVertexArray(textureBatchStart, ti);
            }            
        }

        /// <summary>
        /// Uses the tone technique only for Normal blending with a non-zero color flash or a
        /// non-default tone; opacity is sent as a fraction, e.g. 128 becomes about 0.502. The
        /// projection is re-sent and the pass applied on every call, while blend and sampler states
        /// change only when the blend type differs from the previous item.
        /// </summary>
        private void updateActiveEffect(Sprite_DrawItem newItem, Sprite_DrawItem oldItem) {
            if (newItem.color_effect.PackedValue != 0 || !newItem.tone.isDefault) {
                if (newItem.blend_type == SpriteBlend.Normal) {
                    effect.CurrentTechnique = toneTechnique;
                    effect.Parameters["color_flash"].SetValue(newItem.color_effect.ToVector4());
                    effect.Parameters["tone"].SetValue(newItem.tone.ToVector4());
                    effect.Parameters["opacity"].SetValue(newItem.opacity / 255f);
                } else {
                    effect.CurrentTechnique = defaultTechnique;
                }
            } else {
                effect.CurrentTechnique = defaultTechnique;
            }

            effect.Parameters["Projection"].SetValue(projection); //might just be a tad expensive
            effect.CurrentTechnique.Passes[0].Apply();
            if (oldItem.blend_type != newItem.blend_type) {
                Graphics.Device.BlendState = GraphicStates.SpriteBlend(newItem.blend_type);

                if (newItem.blend_type == SpriteBlend.Wrap) {
                    Graphics.Device.SamplerStates[0] = GraphicStates.wrappingSampler;
                } else {
                    Graphics.Device.SamplerStates[0] = batchSampling;
                }
            }
        }

        /// <summary>
        /// Sets device states and builds a pixel-space projection with the origin at the top left
        /// and y growing downward. With a half-pixel offset the matrix moves by half a pixel; e.g.
        /// for width 800, M11 = 2/800, so M41 shifts by -1/800.
        /// </summary>
        private Matrix prepareEffectForBatch(BlendState blendState, SamplerState samplerState,
            DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix)
        {
            var device = Graphics.Device;
            device.BlendState = blendState;
            device.DepthStencilState = depthStencilState;
            device.RasterizerState = rasterizerState;
            device.SamplerStates[0] = samplerState;

            var vp = device.Viewport;
            Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, -1, 0, out projection);
            if (device.UseHalfPixelOffset) {
                projection.M41 += -0.5f * projection.M11;
                projection.M42 += -0.5f * projection.M22;
            }
            // Points are first transformed by the caller's matrix, then projected; the result
            // reaches the effect through spriteEffectProjection.
            Matrix.Multiply(ref transformMatrix, ref projection, out projection);

                // see XNA 4 source, Microsoft.Xna.Framework.Graphics.SpriteBatcher           
                spriteEffectProjection = projection;
            
            return transformMatrix;
        }

        /// <summary>
        /// Returns to the shared ToneColor effect and drops the per-texture callback installed by
        /// SetupEffect.
        /// </summary>
        internal void ClearEffect() {
            effect = ToneColorEffect;
            setup_techniques();
            
            textureDependentEffectSetup = null;
        }

        /// <summary>
        /// start and end are vertex positions, and vertices are read from offset 0 with two
        /// triangles per four vertices; e.g. three items give end 12 and 6 triangles. An empty run
        /// makes no draw call.
        /// </summary>
        private void FlushVertexArray(int start, int end){
            if (start == end){
                return;
            }

            int vertexCount = end - start;

            _device.DrawUserIndexedPrimitives(
                PrimitiveType.TriangleList,
                _vertexArray,
                0, vertexCount,
                _index,
                0, (vertexCount / 4) * 2
            );
        }

        #endregion
        /// <summary>
        /// remove all sprite draw-items from the batcher (the instances are still alive)
        /// </summary>
        internal void Clear(){
            // Items stay attached; only this batcher's references to them are dropped.
            _batchItemList.Clear();
        }

        /// <summary>
        /// destroys all objects held in this spritebatcher
        /// </summary>
        internal void Dispose() {
            parent = null;

            // Iterates a snapshot, so the loop is unaffected by any change detach makes to the
            // list.
            foreach (var drawItem in _batchItemList.ToArray()) {
                drawItem.detach();
            }
            _batchItemList.Clear();
            _vertexArray = null;
            effect = null;
            defaultTechnique = null;
            toneTechnique = null;
            textureDependentEffectSetup = null;


        }

        /// <summary>
        /// Requires the list to be sorted; a negative BinarySearch result is the complement of the
        /// insert position, e.g. -2 means insert at 1. An item that compares equal to one already
        /// present is not added.
        /// </summary>
        internal void Add(Sprite_DrawItem sprite){
            if (sprite == null) throw new ArgumentNullException(nameof(sprite));

            var index = _batchItemList.BinarySearch(sprite, SpriteComparer);
            if (index < 0) {
                _batchItemList.Insert(~index, sprite);
            }
        }

        /// <summary>
        /// Re-places one item after its sort key changed: it swaps toward the front while it
        /// compares less than its predecessor, then toward the back while it compares greater than
        /// its successor, at a cost that grows with the distance moved. This assumes the rest of
        /// the list is sorted. An item not in the list is ignored, and a null neighbour at the
        /// starting position skips that direction.
        /// </summary>
        public void sort_sprites(Sprite_DrawItem changed_sprite){
            if (changed_sprite == null) throw new ArgumentNullException(nameof(changed_sprite));

            int startIndex = _batchItemList.IndexOf(changed_sprite);
            if (startIndex < 0) return;
            int compareResult = 0;

            if (startIndex > 0 && _batchItemList[startIndex - 1] != null){
                compareResult = SpriteComparer.Compare(changed_sprite, _batchItemList[startIndex - 1]);
                while (compareResult < 0){ // is in front of previous
                    Sprite_DrawItem previous = _batchItemList[startIndex - 1];
                    _batchItemList[startIndex - 1] = changed_sprite;
                    _batchItemList[startIndex] = previous;
                    startIndex--; 
                    if (startIndex - 1 < 0) break;
                    compareResult = SpriteComparer.Compare(changed_sprite, _batchItemList[startIndex - 1]);
                }
            }
            if (startIndex < _batchItemList.Count - 1 && _batchItemList[startIndex + 1] != null){
                compareResult = SpriteComparer.Compare(changed_sprite, _batchItemList[startIndex + 1]);
                while (compareResult > 0){ // is behind next
                    Sprite_DrawItem next = _batchItemList[startIndex + 1];
                    _batchItemList[startIndex + 1] = changed_sprite;
                    _batchItemList[startIndex] = next;
                    startIndex++; 
                    if (startIndex + 1 >= _batchItemList.Count) break;
                    compareResult = SpriteComparer.Compare(changed_sprite, _batchItemList[startIndex + 1]);
                }
            }
            // when both loops complete, then the edited sprite has been moved to its correct sort position
        }

        /// <summary>
        /// List.Sort is not stable, so items that compare equal may change relative order.
        /// </summary>
        internal void Sort(){
            _batchItemList.Sort(SpriteComparer);
        }

        internal void Remove(Sprite_DrawItem sprite){
            _batchItemList.Remove(sprite);
        }

        public bool empty { get; set; }

        /// <summary>
        /// Writes to whichever effect is current when set, as well as storing the value.
        /// </summary>
        Matrix spriteEffectProjection {
            set {
                _projection = value;
                effect.Parameters["Projection"].SetValue(value);
            }
        }


        private Matrix _projection;

        private Sprite_DrawItem placeHolderItem;

        public int Count => _batchItemList.Count;

        private static Effect _ToneColorEffect;

        /// <summary>
        /// Shared by all batchers and reloaded from GraphicCache when missing or disposed.
        /// </summary>
        public static Effect ToneColorEffect {
            get {
                if (_ToneColorEffect == null || _ToneColorEffect.IsDisposed)
                    _ToneColorEffect = GraphicCache.effect("ToneColor");
                return _ToneColorEffect;
            }
        }

        /// <summary>
        /// Returns false for an empty list.
        /// </summary>
        internal bool oneVisible(){
            foreach (var drawItem in _batchItemList){
                if (drawItem.visible) return true;
            }
            return false;
        }

        internal bool Contains(Sprite sprite){
            int index = _batchItemList.FindIndex(s => s == sprite);
            return index >= 0;
        }

        private SamplerState batchSampling;
        /// <summary>
        /// saves all the bitmaps in the drawitems to the given folder, one png per item.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="path"></param>
        internal void save_all_sprites_to_disk(PELRILOR.Storage.FileManager file, string path){
            for (int i = 0; i < _batchItemList.Count; i++) {
                var item = _batchItemList[i];
                var name = $"{i:00000}_{item.ToString()}";
                name = PathHelper.CoerceValidFileName(name, "_", 16);
                name = Path.Combine(path, name + ".png");
                item.save_to_disk(file, name);
            }
        }
    } //class
} //namespace
