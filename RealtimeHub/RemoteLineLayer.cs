/*
 * Makes a hidden copy of a LineRenderer under another parent and then drives it from received line
 * state. CloneFrom copies the source's geometry, styling and sorting, gives the copy its own
 * materials and places it relative to the source root. Apply later overwrites the pose, colors,
 * widths and sorting and turns the renderer on. Only the z rotation is carried, as suits a 2D
 * scene.
 */
using UnityEngine;

namespace RealtimeHub
{
    internal sealed class RemoteLineLayer
    {
        private RemoteLineLayer(LineRenderer renderer)
        {
            Renderer = renderer;
        }

        public LineRenderer Renderer { get; private set; }

        /// <summary>
        /// Returns null if any argument is null. The clone starts disabled, so it stays invisible
        /// until the first Apply.
        /// </summary>
        public static RemoteLineLayer CloneFrom(LineRenderer source, Transform parent, Transform sourceRoot)
        {
            if (source == null || parent == null || sourceRoot == null)
                return null;
            GameObject clone = new GameObject("AST Remote Line " + source.gameObject.name);
            clone.transform.SetParent(parent, false);
            // This sets only the starting pose, and Apply replaces it with the state's own
            // relative pose.
            SetRelativeTransform(sourceRoot, source.transform, clone.transform);

            LineRenderer renderer = clone.AddComponent<LineRenderer>();
            Material[] sourceMaterials = source.sharedMaterials;
            Material[] clonedMaterials = new Material[sourceMaterials.Length];
            // Each material slot gets its own copy so later changes on the clone never reach the
            // source's shared materials; empty slots stay null.
            for (int i = 0; i < sourceMaterials.Length; i++)
                clonedMaterials[i] = sourceMaterials[i] != null ? new Material(sourceMaterials[i]) : null;
            renderer.sharedMaterials = clonedMaterials;
            renderer.useWorldSpace = source.useWorldSpace;
            renderer.loop = source.loop;
            renderer.widthCurve = source.widthCurve;
            renderer.widthMultiplier = source.widthMultiplier;
            renderer.numCornerVertices = source.numCornerVertices;
            renderer.numCapVertices = source.numCapVertices;
            renderer.alignment = source.alignment;
            renderer.textureMode = source.textureMode;
            // The count is sized first so that SetPositions can store every copied point.
            renderer.positionCount = source.positionCount;
            if (source.positionCount > 0)
            {
                Vector3[] positions = new Vector3[source.positionCount];
                source.GetPositions(positions);
                renderer.SetPositions(positions);
            }
            renderer.startColor = source.startColor;
            renderer.endColor = source.endColor;
            renderer.startWidth = source.startWidth;
            renderer.endWidth = source.endWidth;
            renderer.sortingLayerID = source.sortingLayerID;
            renderer.sortingOrder = source.sortingOrder;
            renderer.enabled = false;
            return new RemoteLineLayer(renderer);
        }

        /// <summary>
        /// Alpha is scaled rather than replaced: a start alpha of 0.8 with a multiplier of 0.5
        /// renders at 0.4. The offset shifts sorting, so order 3 plus an offset of 100 draws at
        /// 103.
        /// </summary>
        public void Apply(LineLayerState state, int sortingOffset, float alphaMultiplier)
        {
            Transform line = Renderer.transform;
            line.localPosition = state.RelativePosition;
            line.localRotation = Quaternion.Euler(0f, 0f, state.RelativeRotationZ);
            line.localScale = state.RelativeScale;
            Color start = state.StartColor;
            Color end = state.EndColor;
            start.a *= alphaMultiplier;
            end.a *= alphaMultiplier;
            Renderer.startColor = start;
            Renderer.endColor = end;
            Renderer.startWidth = state.StartWidth;
            Renderer.endWidth = state.EndWidth;
            Renderer.sortingLayerID = state.SortingLayerId;
            Renderer.sortingOrder = state.SortingOrder + sortingOffset;
            Renderer.enabled = true;
        }

        /// <summary>
        /// Expresses the source's pose in sourceRoot's frame. Position goes through
        /// InverseTransformPoint, and rotation is the signed z difference (a root at 350° and a
        /// source at 10° give 20°). Scale is the ratio of the two world scales.
        /// </summary>
        private static void SetRelativeTransform(Transform sourceRoot, Transform source, Transform target)
        {
            Vector3 rootScale = sourceRoot.lossyScale;
            Vector3 sourceScale = source.lossyScale;
            target.localPosition = sourceRoot.InverseTransformPoint(source.position);
            target.localRotation = Quaternion.Euler(
                0f,
                0f,
                Mathf.DeltaAngle(sourceRoot.eulerAngles.z, source.eulerAngles.z));
            target.localScale = new Vector3(
                SafeDivide(sourceScale.x, rootScale.x),
                SafeDivide(sourceScale.y, rootScale.y),
                SafeDivide(sourceScale.z, rootScale.z));
        }

        /// <summary>
        /// A divisor under 0.0001 in magnitude leaves the value undivided instead of blowing up.
        /// Otherwise a source scale of 2 under a root scale of 0.5 yields 4.
        /// </summary>
        private static float SafeDivide(float value, float divisor)
        {
            return Mathf.Abs(divisor) < 0.0001f ? value : value / divisor;
        }
    }
}
