/*
 * Base for the parts of a SystemObject. Each part adds itself to its parent's components list when
 * built and takes itself out on disposal. The owner calls Update and PostCameraUpdate on each part
 * every frame.
 */
using System.Xml;
using Common.Xml;

namespace Explorer.Objects
{
    /// <summary>
    /// A part of a scene object, updated and drawn with it.
    /// </summary>
    public abstract class Component
    {
        #region lifetime

        public Component(SystemObject parent, string id)
        {
            this.parent = parent;
            this.id = id;
            // Because the part registers itself here, callers may drop the new object, as
            // CreateEarth does.
            this.parent.components.Add(this);
        }

        public abstract string TypeName();

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag turns a second Dispose into a no-op, so the part leaves the list only once.
            if (!this.disposed)
            {
                this.parent.components.Remove(this);
                this.disposed = true;
            }
        }

        #endregion

        #region public methods

        public virtual void Parse(XmlElement rootElem)
        {
            // The current value stays when the attribute is absent or not a boolean.
            this.isActive = XmlParser.ParseBoolAttribute("isActive", rootElem, this.isActive);
        }

        public virtual void Update()
        {
        }

        public virtual void PostCameraUpdate(Camera.Camera explorerCamera)
        {
        }

        public virtual void Hide()
        {
            this.doRender = false;
        }

        public virtual void Show()
        {
            this.doRender = true;
        }

        #endregion

        #region public members

        public SystemObject parent;

        public string id;

        public bool isActive = true;

        public bool doRender = true;

        #endregion

        #region protected members

        protected bool disposed;

        #endregion
    }
}
