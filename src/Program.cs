/*
 * Reads a trail description in XML and a list of timed positions. It builds Earth with a satellite
 * whose one position source is those samples and whose trail comes from the XML. It then steps the
 * clock through the given frames and prints every registered line mesh. Bad arguments or
 * unreadable input give exit code 2 after a usage text; success gives 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Common;
using Common.Time;
using Explorer.Animation;
using Explorer.Content;
using Explorer.Objects;

namespace Explorer
{
    /// <summary>
    /// The start: builds a scene of Earth, an object under it and its trail, runs frames as the engine
    /// would and prints the trail's line mesh.
    /// </summary>
    public static class Program
    {
        #region public static methods

        public static int Main(string[] args)
        {
            double time = 0.0;
            int frames = 0;
            double step = 0.0;
            XmlDocument document = new XmlDocument();
            List<double> times = new List<double>();
            List<Vector3d> positions = new List<Vector3d>();

            // The conditions short-circuit, so the files are read only when the count and all
            // three numbers parse. Numbers use the invariant culture, so a decimal point is a dot.
            if (args.Length != 5 ||
                !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out time) ||
                !int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out frames) ||
                !double.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out step) ||
                !Load(args[0], args[1], document, times, positions))
            {
                System.Console.Error.WriteLine("usage: dotnet run --project src -- TRAIL.xml POSITIONS.txt TIME FRAMES STEP");
                System.Console.Error.WriteLine("  POSITIONS.txt: a sample a line, seconds since J2000 and x y z in km, in time order");
                return 2;
            }

            SystemObject earth = CreateEarth();
            SystemObject satellite = new SystemObject(earth, "Satellite");
            // The samples are offsets from Earth. Earth's worldPosition stays zero because Earth
            // has no position source.
            satellite.positionAnimationSources = new AnimdataPosition[] { new AnimdataPosition(earth, times.ToArray(), positions.ToArray()) };
            Trail2.Parse(document.DocumentElement, satellite);

            // Earth comes before the satellite, which is the order SystemObject.Update needs so
            // the child reads its parent's position.
            RunFrames(new SystemObject[] { earth, satellite }, CreateCamera(earth), time, frames, step);

            // The list is static, so every mesh built in this process is printed, not only the
            // satellite's.
            foreach (LineMesh mesh in LineMesh.meshes)
            {
                Print(mesh);
            }

            return 0;
        }

        /// <summary>
        /// Earth, with its ellipsoid in km and its turn of one sidereal day.
        /// </summary>
        public static SystemObject CreateEarth()
        {
            SystemObject earth = new SystemObject(null, "Earth");
            earth.orientationAnimationSource = new AnimdataOrientation(86164.0905);
            // The new body registers itself on earth in its Component constructor, so no reference
            // is kept. The radii are the WGS 84 values.
            new BaseSpheroidBody(earth, "Earth body", new Ellipsoid(6378.137, 6356.752));

            return earth;
        }

        /// <summary>
        /// A camera looking at the body from a fixed place.
        /// </summary>
        public static Camera.Camera CreateCamera(SystemObject lookTarget)
        {
            Camera.Camera explorerCamera = new Camera.Camera();
            // The offset puts the camera about 44,721 km from the target, the length of (0,
            // -40000, 20000).
            explorerCamera.position = lookTarget.worldPosition + new Vector3d(0.0, -40000.0, 20000.0);
            explorerCamera.lookTarget = lookTarget;

            return explorerCamera;
        }

        /// <summary>
        /// Frames as the engine runs them: the time moves by step a frame, every object is updated,
        /// then every object is updated for the camera.
        /// </summary>
        public static void RunFrames(SystemObject[] objects, Camera.Camera explorerCamera, double time, int frames, double step)
        {
            DeltaTimeManager.dt = (float)step;

            for (int frame = 0; frame < frames; frame++)
            {
                // The time comes from the frame index rather than a running sum, so rounding does
                // not build up. Time 3000, step 10 and 20 frames end at 3190.
                TimeManager.Get().time = time + frame * step;

                foreach (SystemObject systemObject in objects)
                {
                    systemObject.Update();
                }

                foreach (SystemObject systemObject in objects)
                {
                    systemObject.PostCameraUpdate(explorerCamera);
                }
            }
        }

        /// <summary>
        /// The number of segments drawn: the unused slots after them are zero and clear.
        /// </summary>
        public static int DrawnSegments(LineMesh mesh)
        {
            int count = 0;

            // A null vertex array counts as zero. Otherwise pairs are counted until the first pair
            // whose two vertices are zero and two colours clear, or until the array ends. With 18
            // slots and segments in the first 6 pairs, the count stops at pair 6 and returns 6.
            while (mesh.vertices != null && count * 2 + 1 < mesh.vertices.Length &&
                !(mesh.vertices[count * 2].Equals(UnityEngine.Vector3.zero) && mesh.vertices[count * 2 + 1].Equals(UnityEngine.Vector3.zero) &&
                mesh.colors[count * 2].Equals(UnityEngine.Color.clear) && mesh.colors[count * 2 + 1].Equals(UnityEngine.Color.clear)))
            {
                count++;
            }

            return count;
        }

        #endregion

        #region private static methods

        private static bool Load(string trailPath, string positionsPath, XmlDocument document, List<double> times, List<Vector3d> positions)
        {
            string[] lines;

            try
            {
                document.Load(trailPath);
                lines = File.ReadAllLines(positionsPath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
            {
                return false;
            }

            foreach (string line in lines)
            {
                // Null separators split on any whitespace, and dropping empty entries allows runs
                // of spaces or tabs.
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                double[] values = new double[4];

                if (parts.Length == 0)
                {
                    continue;
                }

                // Blank lines are skipped; any other line needs exactly a time and three
                // coordinates.
                if (parts.Length != values.Length)
                {
                    return false;
                }

                for (int i = 0; i < values.Length; i++)
                {
                    if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    {
                        return false;
                    }
                }

                times.Add(values[0]);
                positions.Add(new Vector3d(values[1], values[2], values[3]));
            }

            // At least two samples are needed, because AnimdataPosition interpolates between a
            // sample and the next one.
            return times.Count >= 2;
        }

        private static void Print(LineMesh mesh)
        {
            // The position is the owner's offset from the camera as of the last PostCameraUpdate,
            // shown in float precision.
            System.Console.WriteLine("{0}: enabled {1}, width {2}, at {3} from the camera", mesh.name, mesh.enabled, Format(mesh.width), Format((UnityEngine.Vector3)mesh.position));

            for (int i = 0; i < DrawnSegments(mesh) * 2; i += 2)
            {
                System.Console.WriteLine("segment {0}: {1} {2} -> {3} {4}", i / 2, Format(mesh.vertices[i]), Format(mesh.colors[i]), Format(mesh.vertices[i + 1]), Format(mesh.colors[i + 1]));
            }
        }

        private static string Format(float value)
        {
            // Up to three decimals, with trailing zeros dropped: 0.75 prints as 0.75, 2 as 2, and
            // 1/3 as 0.333.
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Format(UnityEngine.Vector3 v)
        {
            return "(" + Format(v.x) + " " + Format(v.y) + " " + Format(v.z) + ")";
        }

        private static string Format(UnityEngine.Color c)
        {
            return "[" + Format(c.r) + " " + Format(c.g) + " " + Format(c.b) + " " + Format(c.a) + "]";
        }

        #endregion
    }
}
