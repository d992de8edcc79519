/*
 * Types for brush shapes, biome distribution and a per-tile map cell record, plus enumerations for
 * action-clip codes, anchor points and headings.
 */
using PELRILOR.Base;
using Microsoft.Xna.Framework;
using Color = Microsoft.Xna.Framework.Color;

namespace PELRILOR.Rpg
{
    enum BrushType
    {
        circle, square, cross
    }

    public enum BiomeDistribution
    {
        Equidistant, Perlin
    }

    /// <summary>
    /// Cell is a value type, so copies are independent, except that a copy shares the carpet_id
    /// array.
    /// </summary>
    public struct Cell
    {
        public int familyID;
        public int antID;
        public int hgt;
        public int tile;
        public Color boundsPreview;
        public int heightMin;
        public bool tunnel;
        /// <summary>
        /// Copying a Cell copies only this reference, so editing the array through one copy changes
        /// it for all copies.
        /// </summary>
        public uint[] carpet_id;
        public int event_id;
        public int grassy;
        public bool isWet;
        public bool isEdge;
        public int variant_id;
        public bool alreadyOccupied;
    }

    public enum ClipCode
    {
        None,
        Move,
        Wait,
        Return,
        Turn,
        CharacterIndex,
        IconThrow,
        Animation,
        Picture,
        DealDamage,
        FaceCamera,
        Shake,
        Jump,
        ForeachTargetParallel,
        ForeachTargetSerial,
        AnimationWave,
        AnimationExplosion,
        StartEvade,
        Trailing,
        RecPosition,
        CharacterStep,
        TargetIndex,
        InstantMessage,
        /// <summary>
        /// Implicit codes run from None at 0 to InstantMessage at 22. LoopNTimes is fixed at 24,
        /// leaving 23 unnamed, and BranchEnd at 100 makes MoveAnchors 101.
        /// </summary>
        LoopNTimes=24,
        BranchEnd=100,
        MoveAnchors,
    }

    public enum AnchorType
    {
        Head,
        Center,
        Feet,
        Front,
        Back,
        Weapon,
        A2,
        A3,
    }

    /// <summary>
    /// Forward is zero, the default heading.
    /// </summary>
    public enum Heading { Forward, Backward, Left, Right, Target}
}
