/*
 * A float rectangle whose X and Y give the min corner. Y stands for the terrain's z axis, as the
 * Bounds conversion shows, and it can be clamped to a terrain's size.
 */
using System;
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    public struct TerrainRect
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public static explicit operator Rect(TerrainRect detailmapRect) => new Rect(detailmapRect.X, detailmapRect.Y, detailmapRect.Width, detailmapRect.Height);
        /// <summary>
        /// The Bounds are centered on the rectangle at y = 0, with Y and Height mapped onto z and
        /// zero height.
        /// </summary>
        public static explicit operator Bounds(TerrainRect detailmapRect) => new Bounds(new Vector3(detailmapRect.X + detailmapRect.Width * .5f, 0, detailmapRect.Y + detailmapRect.Height * .5f), new Vector3(detailmapRect.Width, 0f, detailmapRect.Height));

        public float XMin { get => X; set => X = value; }
        public float YMin { get => Y; set => Y = value; }
        /// <summary>
        /// Setting XMax or YMax changes only the size, so in Clamp the max edges are read before
        /// the min values are set.
        /// </summary>
        public float XMax { get => X + Width; set => Width = value - X; }
        public float YMax { get => Y + Height; set => Height = value - Y; }

        public TerrainRect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public void Clamp(TerrainData terrainData)
        {
            // For example, X = -5 and Width = 20 give xMax = 15. X clamps to 0, and setting XMax
            // to 15 then yields Width = 15.
            float xMax = XMax, yMax = YMax;
            X = Mathf.Clamp(X, 0, terrainData.size.x);
            Y = Mathf.Clamp(Y, 0, terrainData.size.z);
            XMax = Mathf.Clamp(xMax, 0, terrainData.size.x);
            YMax = Mathf.Clamp(yMax, 0, terrainData.size.z);
        }

        public bool Contains(float x, float y)
        {
            // The range is half-open: the min edges are inside and the max edges are outside.
            return x >= X && y >= Y && x < XMax && y < YMax;
        }

        public bool Contains(in Vector2 point)
        {
            return Contains(point.x, point.y);
        }

        public bool Overlaps(in TerrainRect other)
        {
            // Overlap is tested through the Rect conversion.
            return ((Rect)this).Overlaps((Rect)other);
        }

        public override string ToString()
        {
            return String.Format("({0:N1},{1:N1} : {2:N1}x{3:N1})", X, Y, Width, Height);
        }
    }
}
