/*
 * Holds one fog-of-war texture, either decoded from an image buffer that is also kept, or wrapping
 * a render target that starts marked touched.
 */
using System.IO;

using Microsoft.Xna.Framework.Graphics;
using PELRILOR.Drawing;
namespace PELRILOR.Game {
	public class FogOfWarElement {
		public Texture2D texture;
		public bool touched;
		public byte[] original_data;
        public FogOfWarElement(byte[] buffer) {
            using (MemoryStream stream = new MemoryStream(buffer)) {
				texture = Texture2D.FromStream(Graphics.Device, stream);
			}
            original_data = buffer;
        }

		public FogOfWarElement(RenderTarget2D rt) {
			texture = rt;
			touched = true;
		}
	}
}
