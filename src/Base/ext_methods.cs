/*
 * Contracts for objects that write themselves to and read themselves from binary streams, and for
 * curves that return a requested number of sample values.
 */
#region Using Directives

using System.IO;
using System.Collections;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using PELRILOR.Base.Animation;

#endregion

namespace PELRILOR.Base
{
    public interface IBinarizable
    {
        void binary_write(BinaryWriter bw);
        void binary_read(BinaryReader br);
    }

    public interface ICurve<T>
    {
        IEnumerable<T> Sample(int nsamples);
    }
}
