/*
 * Draws one white, textured quad from two corner points, using a fixed four-vertex, six-index
 * buffer that each call edits in place. Positions go straight to DrawUserIndexedPrimitives, so the
 * effect already applied on the device decides how they are transformed; z stays 1.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PELRILOR.Drawing
{
    public class QuadRenderer
    {
        private readonly VertexPositionColorTexture[] _vertexBuffer;
        private readonly short[] _indexBuffer;

        private GraphicsDevice graphicsDevice;

        public QuadRenderer(GraphicsDevice graphicsDevice)
        {
            this.graphicsDevice = graphicsDevice;
            _vertexBuffer = new VertexPositionColorTexture[4];
            _vertexBuffer[0] = new VertexPositionColorTexture(new Vector3(-1, 1, 1),  Color.White, new Vector2(0, 0));
            _vertexBuffer[1] = new VertexPositionColorTexture(new Vector3(1, 1, 1),   Color.White, new Vector2(1, 0));
            _vertexBuffer[2] = new VertexPositionColorTexture(new Vector3(-1, -1, 1), Color.White, new Vector2(0, 1));
            _vertexBuffer[3] = new VertexPositionColorTexture(new Vector3(1, -1, 1),  Color.White, new Vector2(1, 1));
            // Two triangles, 0-3-2 and 0-1-3, cover the quad.
            _indexBuffer = new short[] { 0, 3, 2, 0, 1, 3 };
        }

        /// <summary>
        /// v1 and v2 are opposite corners: texture u is 0 at v1.X, and v is 0 at v2.Y and 1 at
        /// v1.Y. With v1 (-1, -1) and v2 (1, 1), the quad fills clip space with v = 0 at the top.
        /// </summary>
        public void RenderQuad(Vector2 v1, Vector2 v2)
        {
            _vertexBuffer[0].Position.X = v1.X;
            _vertexBuffer[0].Position.Y = v2.Y;

            _vertexBuffer[1].Position.X = v2.X;
            _vertexBuffer[1].Position.Y = v2.Y;

            _vertexBuffer[2].Position.X = v1.X;
            _vertexBuffer[2].Position.Y = v1.Y;

            _vertexBuffer[3].Position.X = v2.X;
            _vertexBuffer[3].Position.Y = v1.Y;

            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, _vertexBuffer, 0, 4, _indexBuffer, 0, 2, VertexPositionColorTexture.VertexDeclaration);
        }
    }
}
