using Common;

namespace Explorer.Objects
{
    /// <summary>
    /// The body of a scene object that is shaped as a spheroid.
    /// </summary>
    public class BaseSpheroidBody : Component
    {
        #region lifetime

        public BaseSpheroidBody(SystemObject parent, string id, Ellipsoid referenceEllipsoid)
            : base(parent, id)
        {
            this.referenceEllipsoid = referenceEllipsoid;
        }

        public override string TypeName()
        {
            return "BaseSpheroidBody";
        }

        #endregion

        #region public members

        public Ellipsoid referenceEllipsoid;

        #endregion
    }
}
