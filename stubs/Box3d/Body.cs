// Small working replacement for the Box3d physics binding: body and shape handles.
// A handle is a struct pointing at the data its world keeps; it turns invalid once destroyed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Box3d
{
    internal sealed class BodyData
    {
        public PhysicsWorld World;
        public BodyType Type;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 LinearVelocity;
        public Vector3 AngularVelocity;
        public bool Awake = true;
        public bool Destroyed;
        public readonly List<ShapeData> Shapes = new List<ShapeData>();
    }

    internal sealed class ShapeData
    {
        public BodyData Body;
        public bool IsHull;
        public BoxHull Hull;
        public HeightFieldData HeightField;
        public CollisionFilter Filter;
        public IntPtr UserData;
        public bool Destroyed;
    }

    public struct Body
    {
        internal BodyData Data;

        public bool IsValid => Data != null && !Data.Destroyed;

        public Vector3 Position => Data.Position;

        public Quaternion Rotation => Data.Rotation;

        public Vector3 LinearVelocity
        {
            get => Data.LinearVelocity;
            set => Data.LinearVelocity = value;
        }

        public Vector3 AngularVelocity
        {
            get => Data.AngularVelocity;
            set => Data.AngularVelocity = value;
        }

        public void Destroy()
        {
            if (!IsValid)
            {
                return;
            }
            Data.Destroyed = true;
            foreach (ShapeData shape in Data.Shapes)
            {
                shape.Destroyed = true;
            }
            Data.World.RemoveBody(Data);
        }

        public void SetTransform(Vector3 position, Quaternion rotation)
        {
            Data.Position = position;
            Data.Rotation = rotation;
        }

        public void SetType(BodyType type)
        {
            Data.Type = type;
        }

        public void SetAwake(bool awake)
        {
            Data.Awake = awake;
        }

        public Shape CreateHullShape(ref ShapeDef def, ref BoxHull hull)
        {
            return AddShape(new ShapeData { Body = Data, IsHull = true, Hull = hull, Filter = def.Filter });
        }

        public Shape CreateHeightFieldShape(ref ShapeDef def, HeightField heightField)
        {
            return AddShape(new ShapeData { Body = Data, HeightField = heightField.Data, Filter = def.Filter });
        }

        private Shape AddShape(ShapeData shape)
        {
            Data.Shapes.Add(shape);
            return new Shape { Id = new ShapeId { Data = shape } };
        }
    }

    public struct Shape
    {
        public ShapeId Id { get; set; }

        public bool IsValid => Id.Data != null && !Id.Data.Destroyed;

        public IntPtr UserData
        {
            get => Id.Data.UserData;
            set => Id.Data.UserData = value;
        }

        public CollisionFilter GetFilter()
        {
            return Id.Data.Filter;
        }

        public void SetFilter(CollisionFilter filter, bool invokeContacts)
        {
            Id.Data.Filter = filter;
        }
    }
}
