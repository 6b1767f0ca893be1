/*
 * Describes a buildable part as a Unity asset, holding its mesh and material pairs, collision
 * data, navigation edges, placement flags and construction costs. Static helpers turn a Side into
 * a bit, a grid direction, its opposite side or a rotated side. They assume horizontal sides take
 * the values 0 to 3 in the order of neighborDirections, followed by Up and Down. Mesh lookups go
 * through index-checked getters that return null instead of throwing, and HasMesh and the combined
 * bounds are built on those getters. NavEdge can rewrite an edge into one canonical form so that
 * both descriptions of a shared face compare and hash alike.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    [Serializable]
    public class ConstructionRequirement
    {
        public ConstructionMaterial req;
        public int amount;
    }

    [Serializable]
    public class MeshMaterialPair
    {
        public Mesh mesh;
        public Material material;
    }

    [CreateAssetMenu(fileName = "New BuildPart", menuName = "Building/BuildPart", order = 0)]
    public class BuildPart : ScriptableObject
    {
        public string displayName;

        public List<MeshMaterialPair> meshMaterials = new List<MeshMaterialPair>();
        
        public List<Matrix4x4> collisionShapes = new List<Matrix4x4>();
        [SerializeField]
        public CPUCollisionType mask;
        public List<NavEdge> navPrevents = new List<NavEdge>();

        public Interactivity interactivity;

        public bool preventInstances = true;

        [SerializeField]
        public LORRIVEXStationTemplate stationTemplate;
        
        public bool oddCellOccupation;
        public bool allowYOffsetPlacement;
        public bool allowXZOffsetPlacement;
        
        public ConstructionRequirement[] constructionRequirements;
        
        public Texture2D thumbnailAsset;

        /// <returns>Returns the bitmask for the given side.</returns>
        public static byte NeighborSideToBit(Side side) => (byte)(1 << (int)side);
        
        /// <summary>
        /// Indexed by (int)side, so the order of entries must match Side's numbering for
        /// GetNeighborDir to return the right offset.
        /// </summary>
        public static readonly Vector3Int[] neighborDirections = {
            new Vector3Int(0, 0, 1), //Front
            new Vector3Int(1, 0, 0), //Right
            new Vector3Int(0, 0, -1), //Back
            new Vector3Int(-1, 0, 0), //Left
            new Vector3Int(0, 1, 0), //Up
            new Vector3Int(0, -1, 0) //Down
        };

        /// <summary>
        /// Horizontal sides turn half way round by adding 2 mod 4, so Right (1) becomes Left (3).
        /// Any other value maps to Up, except Up itself, which maps to Down.
        /// </summary>
        public static Side InvertSide(Side side) => (int)side switch
        {
            < 4 => // A horizontal side
                (Side)(((int)side + 2) % 4),
            _ => side == Side.UP ? Side.DOWN : Side.UP
        };
        
        /// <summary>
        /// There is no range check here, so a side value outside 0 to 5 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static Vector3Int GetNeighborDir(Side side) => neighborDirections[(int)side];
        
        /// <returns>Side on which this Rotation rotates the given side.</returns>
        public static Side RotateNeighborSide(Side side, Rotation rotation) => (int)side switch {
            < 4 => // A horizontal side
                (Side)(((int)side + (int)rotation) % 4),
            _ => // Static sides like Up, Down
                side
        };

        /// <summary>
        /// A null list counts as zero entries, so the loops that use this count need no null check
        /// of their own.
        /// </summary>
        public int MeshMaterialCount => meshMaterials?.Count ?? 0;
        
        public bool HasMesh
        {
            get
            {
                // Returns true at the first entry with a non-null mesh and skips null pairs and
                // empty slots.
                for (int i = 0; i < MeshMaterialCount; i++)
                {
                    if (GetMesh(i) != null)
                        return true;
                }
                return false;
            }
        }

        // Helper methods
        public Mesh GetMesh(int index)
        {
            // Returns null for a null list, an index out of range or a null entry, so callers can
            // loop without guarding.
            if (meshMaterials == null || index < 0 || index >= meshMaterials.Count || meshMaterials[index] == null)
                return null;
            return meshMaterials[index].mesh;
        }

        public Material GetMaterial(int index)
        {
            if (meshMaterials == null || index < 0 || index >= meshMaterials.Count || meshMaterials[index] == null)
                return null;
            return meshMaterials[index].material;
        }

        public Bounds GetCombinedMeshBounds()
        {
            var bounds = new Bounds();
            bool initialized = false;
    
            // Bounds start from the first real mesh rather than the default zero box. Otherwise
            // the result would always stretch to include the origin. With no meshes at all, the
            // default empty Bounds is returned.
            for (int i = 0; i < MeshMaterialCount; i++)
            {
                var mesh = GetMesh(i);
                if (mesh == null) continue;
                    
                if (!initialized)
                {
                    bounds = mesh.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(mesh.bounds);
                }
            }
            return bounds;
        }

        /// <summary>A building is divided into a 3D grid of cells. A NavEdge represents the edge between two adjacent cells within this grid,
        /// which might contain an opening for navigation.</summary>
        [Serializable]
        public struct NavEdge
        {
            public Vector3Int cell;
            public Side side;

            public NavEdge(Vector3Int cell, Side side)
            {
                this.cell = cell;
                this.side = side;
            }

            /// <summary>
            /// Rewrites a Left, Back or Down edge as the Right, Front or Up edge of the neighboring
            /// cell. For example, cell (2,0,0) Left becomes cell (1,0,0) Right. The struct is
            /// changed in place, so calling this on a copy leaves the original as it was.
            /// </summary>
            public void Absolute()
            {
                switch (side)
                {
                    case Side.LEFT:
                        cell += Vector3Int.left;
                        side = Side.RIGHT;
                        break;
                    case Side.BACK:
                        cell += Vector3Int.back;
                        side = Side.FRONT;
                        break;
                    case Side.DOWN:
                        cell += Vector3Int.down;
                        side = Side.UP;
                        break;
                    default:
                        return;
                }
            }
            
            /// <summary>
            /// Compares cell and side as stored, so two descriptions of one face only match after
            /// both have gone through Absolute.
            /// </summary>
            public bool Equals(NavEdge other) => cell.Equals(other.cell) && side == other.side;

            public override bool Equals(object obj) => 
                obj is NavEdge other && Equals(other);

            public override int GetHashCode() {
                // The unchecked block lets the 17/31 hash combination wrap on overflow instead of
                // throwing in a checked build.
                unchecked {
                    var hash = 17;
                    hash = hash * 31 + cell.x;
                    hash = hash * 31 + cell.y;
                    hash = hash * 31 + cell.z;
                    hash = hash * 31 + (int)side;
                    return hash;
                }
            }
            
            public static bool operator ==(NavEdge left, NavEdge right) => left.Equals(right);
            public static bool operator !=(NavEdge left, NavEdge right) => !(left == right);
        }
        
        /// <summary>
        /// The values are quarter turns that RotateNeighborSide adds to a horizontal side. For
        /// example, Right (1) with R_270 (3) gives (1+3)%4 = 0, which is Front.
        /// </summary>
        public enum Rotation {R_0 = 0, R_90 = 1, R_180 = 2, R_270 = 3};
    }
}
