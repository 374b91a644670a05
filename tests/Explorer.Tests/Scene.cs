using System;
using System.Xml;
using Common;
using Explorer.Animation;
using Explorer.Content;
using Explorer.Objects;
using Xunit;

// The clock, the selection and the list of meshes are the program's own single instances.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Explorer.Tests
{
    /// <summary>
    /// Earth, an object under it on a circular orbit (a sample every 300 s from 0 to 10800 s) and the
    /// trail read from the given attributes, joined and run as the start joins and runs them.
    /// </summary>
    internal class Scene
    {
        public Scene(string trailAttributes)
        {
            this.satellite = new SystemObject(this.earth, "Satellite");
            this.satellite.positionAnimationSources = new AnimdataPosition[] { this.Orbit(7000.0, 0.0, 10800.0) };
            XmlDocument document = new XmlDocument();
            document.LoadXml("<Trail2 " + trailAttributes + " />");
            this.trail = Trail2.Parse(document.DocumentElement, this.satellite);
            this.camera = Program.CreateCamera(this.earth);
        }

        /// <summary>
        /// A place on the orbit of the given radius and a period of 5400 s.
        /// </summary>
        public static Vector3d Position(double radius, double time)
        {
            double angle = 2.0 * Math.PI * time / 5400.0;
            return new Vector3d(radius * Math.Cos(angle), radius * Math.Sin(angle), 0.0);
        }

        /// <summary>
        /// Samples every 300 s of the orbit, lifted by z along the polar axis.
        /// </summary>
        public AnimdataPosition Orbit(double radius, double start, double end, double z = 0.0)
        {
            int count = (int)((end - start) / 300.0) + 1;
            double[] times = new double[count];
            Vector3d[] positions = new Vector3d[count];

            for (int i = 0; i < count; i++)
            {
                times[i] = start + i * 300.0;
                positions[i] = Position(radius, times[i]) + new Vector3d(0.0, 0.0, z);
            }

            return new AnimdataPosition(this.earth, times, positions);
        }

        public void Run(double time, int frames = 1, double step = 10.0)
        {
            Program.RunFrames(new SystemObject[] { this.earth, this.satellite }, this.camera, time, frames, step);
        }

        public LineMesh Mesh
        {
            get { return LineMesh.meshes.FindLast(mesh => mesh.owner == this.satellite || mesh.owner == this.earth); }
        }

        public int Segments
        {
            get { return Program.DrawnSegments(this.Mesh); }
        }

        /// <summary>
        /// The alpha at the end of the last drawn segment.
        /// </summary>
        public float LastAlpha
        {
            get { return this.Mesh.colors[this.Segments * 2 - 1].a; }
        }

        public static void Near(Vector3d expected, UnityEngine.Vector3 actual)
        {
            Assert.True((expected - new Vector3d(actual.x, actual.y, actual.z)).magnitude < 0.01, "expected " + expected.x + " " + expected.y + " " + expected.z + ", got " + actual.x + " " + actual.y + " " + actual.z);
        }

        public SystemObject earth = Program.CreateEarth();

        public SystemObject satellite;

        public Camera.Camera camera;

        public Trail2 trail;
    }
}
