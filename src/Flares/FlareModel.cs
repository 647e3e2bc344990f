using FishNet.Object.Synchronizing;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BoomLagoon.Flares
{
    /// <summary>
    /// Rebuilds a Badball as a flare: a cylindrical tube held in one hand,
    /// smoking from its tip while it burns.
    /// </summary>
    internal static class FlareModel
    {
        internal const string BodyName = "Flare";
        internal const string SmokeAnchorName = "FlareSmokeAnchor";
        private const float Lift = 0.120f;     // the tube's raise above the item's origin
        /// <summary>
        /// With Lift 0.12 and Bottom -0.075 this is 0.045, the height of the tube's base above the
        /// item's origin.
        /// </summary>
        internal const float BaseHeight = Lift + Bottom;
        private const float Bottom = -0.075f;
        private const float Top = 0.084f;
        private const float Radius = 0.018f;
        private const int Sides = 12;
        private const float Glow = 1.5f;
        private static Mesh _bodyMesh;
        private static Mesh _iconMesh;
        private static Material _bodyMaterial;
        private static Vector3 Center => new Vector3(0f, (Bottom + Top) * 0.5f + Lift, 0f);
        private static float Length => Top - Bottom;
        private static Vector3 TipPoint => new Vector3(0f, Top + Lift, 0f);

        /// <summary>
        /// Dresses a Badball as a flare: the tube body with its smoke anchor,
        /// fitted colliders, the borrowed grip and looks, and the flare's own
        /// components. Does nothing for one that's already dressed.
        /// </summary>
        public static void DressItem(Item item, Item holdPose, Item looks)
        {
            // The flare's own component marks a dressed item, which makes dressing repeatable.
            if (item.GetComponent<AirRaidFlare>() != null)
                return;

            var renderers = Field<List<Renderer>>(item, "_renderers");
            var colliders = Field<Collider[]>(item, "_worldColliders");
            var ball = renderers != null && renderers.Count > 0 ? renderers[0] as MeshRenderer : null;

            // Checked before anything changes so a layout mismatch throws with the Badball
            // untouched.
            if (ball == null || ball.GetComponent<MeshFilter>() == null || colliders == null || colliders.Length == 0)
                throw new InvalidOperationException("The Badball no longer has the expected ball/collider layout.");

            // The shared mesh and material are built once, from the first Badball dressed.
            BuildShared(BaseMaterial(ball));

            // The ball's own renderer object is reused as the tube body, so the item's renderer
            // list stays valid.
            var body = ball.gameObject;
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            Dress(body);

            FitColliders(item, colliders);
            Field(item, "_mesh", IconMesh);
            Field(item, "_modelHeight", 0.10f);
            Field(item, "_buoyancy", 2f);
            Field(item, "_ignoredBySeagulls", true);
            CopyHoldPose(item, holdPose);
            CopyLooks(item, looks);

            item.gameObject.AddComponent<FlareEffects>();
            // Added last, so a throw partway through leaves no AirRaidFlare on the item and a
            // later call tries again.
            item.gameObject.AddComponent<AirRaidFlare>();
        }

        // The Badball prefab's own material, or the instance's when the prefab
        // has none.
        private static Material BaseMaterial(Renderer fallback)
        {
            var prefab = FlareMark.BasePrefab;
            var source = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            return source != null && source.sharedMaterial != null ? source.sharedMaterial : fallback.sharedMaterial;
        }

        public static void Dress(GameObject body)
        {
            // Needs BuildShared or TryBuildShared to have run first.
            if (_bodyMesh == null)
                throw new InvalidOperationException("The flare's meshes aren't built yet.");

            var filter = body.GetComponent<MeshFilter>();
            if (filter == null)
                filter = body.AddComponent<MeshFilter>();

            var renderer = body.GetComponent<MeshRenderer>();
            if (renderer == null)
                renderer = body.AddComponent<MeshRenderer>();

            filter.sharedMesh = _bodyMesh;
            renderer.sharedMaterial = _bodyMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Each call adds a new anchor; FlareEffects uses the first one it finds by name.
            var anchor = new GameObject(SmokeAnchorName);
            anchor.transform.SetParent(body.transform, false);
            anchor.transform.localPosition = TipPoint;
        }

        /// <summary>Builds the body mesh and material; false until the game has a Badball loaded.</summary>
        public static bool TryBuildShared()
        {
            if (_bodyMesh != null)
                return true;

            var prefab = FlareMark.BasePrefab;
            var source = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
            if (source == null || source.sharedMaterial == null)
                return false;

            BuildShared(source.sharedMaterial);
            return true;
        }

        private static void BuildShared(Material source)
        {
            if (_bodyMesh != null)
                return;

            _bodyMaterial = new Material(source) { name = "BoomLagoon_Flare" };
            // Glow above 1 makes the tube light up beyond its base colour.
            _bodyMaterial.SetFloat(EmissionId, Glow);
            _bodyMesh = BuildBody(Lift).ToMesh("BoomLagoon_Flare", p => p);
            _iconMesh = BuildIconMesh();
        }

        private static readonly int EmissionId = Shader.PropertyToID("_Emission");

        // Red sits in the texture's top-left cell.
        private static readonly Vector2 Red = Uv(0, 0);

        // The inventory draws this mesh, which lays the same tube on another axis.
        private static Mesh IconMesh => _iconMesh;

        private static MeshBuilder BuildBody(float lift)
        {
            var b = new MeshBuilder(lift);
            b.Disc(Bottom, Radius, up: false, Red);
            b.Frustum(Bottom, Top, Radius, Radius, Red);
            b.Disc(Top, Radius, up: true, Red);
            return b;
        }

        private static Mesh BuildIconMesh()
        {
            return BuildBody(0f).ToMesh("BoomLagoon_FlareIcon",
                p => new Vector3(p.x, -p.z, p.y));
        }

        /// <summary>
        /// Puts a capsule along the tube in place of every world collider, fits
        /// the pickup sphere around the tube, and registers the item again with
        /// its new colliders.
        /// </summary>
        private static void FitColliders(Item item, Collider[] world)
        {
            for (int i = 0; i < world.Length; i++)
            {
                var old = world[i];
                if (old == null)
                    continue;

                // The old collider is kept but disabled, and the capsule takes over its enabled
                // state and physics material.
                var capsule = old.gameObject.AddComponent<CapsuleCollider>();
                capsule.direction = 1;                     // Y
                // Centre (-0.075 + 0.084) / 2 + 0.12 = 0.1245 and height 0.159 fit the capsule to
                // the tube.
                capsule.center = Center;
                capsule.height = Length;
                capsule.radius = Radius;
                capsule.sharedMaterial = old.sharedMaterial;
                capsule.enabled = old.enabled;
                old.enabled = false;
                world[i] = capsule;
            }

            var pickUp = Field<Collider>(item, "_pickUpCollider");
            if (pickUp is SphereCollider sphere)
            {
                sphere.center = Center;
                // Half the tube's length plus 0.04, about 0.12, so the pickup sphere just encloses
                // the tube.
                sphere.radius = Length * 0.5f + 0.04f;
            }

            // The item is registered again so the game uses the new capsules, not the old
            // colliders.
            ItemManager.Add(item, pickUp, world);
        }

        /// <summary>The hold point on the tube.</summary>
        private static Vector3 GripCenter => new Vector3(0f, Lift, 0f);

        /// <summary>Rolls the borrowed grip onto the tube's axis.</summary>
        private static readonly Quaternion GripToFlare = Quaternion.Euler(0f, 0f, -90f);

        /// <summary>
        /// Takes the source item's right-hand grip and rolls it onto the tube;
        /// the left hand is left empty.
        /// </summary>
        private static void CopyHoldPose(Item item, Item source)
        {
            var hands = source != null ? source.HandTransformsRight : null;
            if (hands == null || !hands.Exists)
            {
                Plugin.Log?.LogWarning("[Flare] The 'crabmeat' grip wasn't found; the flare keeps the Badball's two-handed hold.");
                return;
            }

            // Cloned so the flare's finger pose doesn't share an array with the source item.
            var fingers = hands.FingerRots != null ? (Quaternion[])hands.FingerRots.Clone() : Array.Empty<Quaternion>();

            // Where the hand holds relative to the tube.
            Field(item, "_handTransformsRight", new HandTransforms(
                true,
                GripCenter + GripToFlare * hands.HandPos,
                GripToFlare * hands.HandRot,
                fingers,
                item.transform));
            Field(item, "_handTransformsLeft", new HandTransforms(
                false,
                Vector3.zero,
                new Quaternion(0f, 0f, 0f, 0f),
                Array.Empty<Quaternion>(),
                null));

            // The held and draw poses are the source's, turned back by the same
            // roll so the hand stays where its offset puts it.
            var drawConjugate = Quaternion.Inverse(GripToFlare);
            // Undoes the grip roll so the held pose keeps the source's hand orientation on the
            // rolled tube.
            var heldRot = Quaternion.Euler(source.HeldRot) * drawConjugate;
            // Shifted by the rotated grip point so the hand lands on the tube where the source's
            // hand was.
            Field(item, "_heldPos", source.HeldPos - heldRot * GripCenter);
            Field(item, "_heldRot", heldRot.eulerAngles);
            Field(item, "_drawAnimStartPos", source.DrawAnimStartPos);
            Field(item, "_drawAnimStartRot", (Quaternion.Euler(source.DrawAnimStartRot) * drawConjugate).eulerAngles);
        }

        /// <summary>
        /// The source's inventory icon pose, drawn at ten times its scale, and
        /// its impact and water sounds.
        /// </summary>
        private static void CopyLooks(Item item, Item source)
        {
            if (source == null)
            {
                Plugin.Log?.LogWarning("[Flare] 'dynamite' wasn't found; the flare keeps the Badball's icon pose and sounds.");
                return;
            }

            // The inventory draws the flare with its own icon mesh, so the source's scale is
            // multiplied by ten to suit it.
            Field(item, "_inventoryMeshScale", source.InventoryMeshScale * 10f);
            Field(item, "_inventoryMeshRot", source.InventoryMeshRot);
            Field(item, "_inventoryMeshPos", source.InventoryMeshPos);
            Field(item, "_impactSoundType", source.ImpactSoundType);
            Field(item, "_waterCollisionAudio", source.WaterCollisionAudio);
        }

        // Item keeps these fields non-public; they're read and written by name.
        private static T Field<T>(Item item, string name)
            => (T)RequireField(name).GetValue(item);

        private static void Field<T>(Item item, string name, T value)
            => RequireField(name).SetValue(item, value);

        private static FieldInfo RequireField(string name)
        {
            // A missing field throws, and the flare stays a Badball.
            return AccessTools.Field(typeof(Item), name) ?? throw new MissingFieldException(nameof(Item), name);
        }

        // Centre of a cell in the texture's 32x32 grid.
        private static Vector2 Uv(int column, int row)
            => new Vector2((column + 0.5f) / 32f, 1f - (row + 0.5f) / 32f);

        /// <summary>Minimal mesh assembly.</summary>
        private sealed class MeshBuilder
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();
            private readonly float _lift;

            public MeshBuilder(float lift) => _lift = lift;

            public void Frustum(float y0, float y1, float r0, float r1, Vector2 uv)
            {
                for (int i = 0; i < Sides; i++)
                {
                    var a = i * 2f * Mathf.PI / Sides;
                    var b = (i + 1) * 2f * Mathf.PI / Sides;
                    var mid = (a + b) * 0.5f;
                    // Points outward across each side, tilted by the radius change; for a straight
                    // tube r0 - r1 is 0, giving a flat horizontal normal.
                    var n = new Vector3(Mathf.Cos(mid) * (y1 - y0), r0 - r1, Mathf.Sin(mid) * (y1 - y0)).normalized;

                    int v = _vertices.Count;
                    Add(Rim(a, y1, r1), n, uv);
                    Add(Rim(b, y1, r1), n, uv);
                    Add(Rim(b, y0, r0), n, uv);
                    Add(Rim(a, y0, r0), n, uv);
                    _triangles.AddRange(new[] { v, v + 1, v + 2, v, v + 2, v + 3 });
                }
            }

            public void Disc(float y, float r, bool up, Vector2 uv)
            {
                var n = up ? Vector3.up : Vector3.down;
                int c = _vertices.Count;
                Add(new Vector3(0f, y, 0f), n, uv);

                for (int i = 0; i < Sides; i++)
                    Add(Rim(i * 2f * Mathf.PI / Sides, y, r), n, uv);

                for (int i = 0; i < Sides; i++)
                {
                    int a = c + 1 + i;
                    int b = c + 1 + (i + 1) % Sides;
                    // The winding flips with the facing so each disc is seen from its outer side.
                    if (up)
                        _triangles.AddRange(new[] { c, b, a });
                    else
                        _triangles.AddRange(new[] { c, a, b });
                }
            }

            /// <summary>Lifts every vertex, then passes vertices and normals through <paramref name="map"/>.</summary>
            public Mesh ToMesh(string name, Func<Vector3, Vector3> map)
            {
                var vertices = new List<Vector3>(_vertices.Count);
                var normals = new List<Vector3>(_normals.Count);
                var tangents = new List<Vector4>(_normals.Count);
                for (int i = 0; i < _vertices.Count; i++)
                {
                    var n = map(_normals[i]);
                    // The lift is applied before the map, so the icon mesh, built with a lift of
                    // 0, comes out centred.
                    vertices.Add(map(_vertices[i] + Vector3.up * _lift));
                    normals.Add(n);
                    tangents.Add(TangentFor(n));
                }

                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetTangents(tangents);
                mesh.SetUVs(0, _uvs);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }

            private void Add(Vector3 v, Vector3 n, Vector2 uv)
            {
                _vertices.Add(v);
                _normals.Add(n);
                _uvs.Add(uv);
            }

            private static Vector3 Rim(float angle, float y, float r)
                => new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);

            private static Vector4 TangentFor(Vector3 normal)
            {
                // Falls back to the right axis for normals near vertical, where a cross product
                // with up would vanish.
                var axis = Mathf.Abs(Vector3.Dot(normal, Vector3.up)) < 0.99f ? Vector3.up : Vector3.right;
                Vector3 t = Vector3.Cross(axis, normal).normalized;
                return new Vector4(t.x, t.y, t.z, -1f);
            }
        }
    }
}
