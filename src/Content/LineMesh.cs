using System.Collections.Generic;
using Common;
using Explorer.Objects;
using UnityEngine;

namespace Explorer.Content
{
    /// <summary>
    /// Lines as the renderer takes them: vertex pairs with their colours, placed at the owner. The
    /// renderer itself is not part of this build; it would draw the meshes listed in meshes.
    /// </summary>
    public class LineMesh
    {
        #region lifetime

        public LineMesh(SystemObject owner, string name)
        {
            this.owner = owner;
            this.name = name;
            meshes.Add(this);
        }

        public void Dispose()
        {
            meshes.Remove(this);
            this.vertices = null;
            this.colors = null;
        }

        #endregion

        #region public methods

        public void SetVertices(ref Vector3[] vertices, ref Color[] colors)
        {
            this.vertices = vertices;
            this.colors = colors;
        }

        /// <summary>
        /// Places the mesh relative to the camera.
        /// </summary>
        public void PostCameraUpdate(Camera.Camera explorerCamera)
        {
            this.position = this.owner.worldPosition - explorerCamera.position;
        }

        #endregion

        #region public members

        public static List<LineMesh> meshes = new List<LineMesh>();

        public SystemObject owner;

        public string name;

        public bool enabled = true;

        public float width = 1.0f;

        // The renderer turns the mesh with its owner's orientation.
        public bool inheritObjectOrientation;

        public Vector3[] vertices;

        public Color[] colors;

        public Vector3d position;

        #endregion
    }
}
