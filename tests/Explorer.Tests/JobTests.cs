/*
 * Builds small scenes, runs them and checks the trail component's parsed settings and the line
 * mesh it fills. The checks cover vertex offsets from the object, colours, segment counts, the
 * local frame, projection to the ground, per-camera alpha and changes made while running. The last
 * test runs Program.Main on the example files. All meshes live in the static LineMesh.meshes list,
 * which every test shares.
 */
using System;
using System.IO;
using Common;
using Explorer.Animation;
using Explorer.Content;
using Explorer.Objects;
using UnityEngine;
using Xunit;

namespace Explorer.Tests
{
    /// <summary>
    /// One test a job of Trail2, and one for the start.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void ParseReadsTheAttributesAndTheirDefaults()
        {
            Scene scene = new Scene("startTimeUtc=\"2000-01-01T12:30:00Z\" endTime=\"600\" fadeDistance=\"100\" thickness=\"2\" color=\"1 0 0\" isRelative=\"false\"");
            Scene overridden = new Scene("startTimeUtc=\"2000-01-01T12:30:00Z\" startTime=\"300\"");

            // startTimeUtc lies 30 minutes after J2000, which ParseUtcAttribute turns into 1800 s.
            Assert.Equal(1800.0, scene.trail.StartTime, 6);
            Assert.Equal(300.0, overridden.trail.StartTime);
            Assert.Equal(600.0, scene.trail.EndTime);
            // The expected value is the parsed 100 scaled by tan(π/6) ≈ 0.5774, about 57.735.
            Assert.Equal(100.0 * Math.Tan(Math.PI / 6.0), scene.trail.FadeDistance, 4);
            Assert.Equal(2.0f, scene.trail.Thickness);
            // With only three colour parts, the alpha becomes 1.
            Assert.Equal(new Color(1.0f, 0.0f, 0.0f, 1.0f), scene.trail.Color);
            Assert.False(scene.trail.IsRelative);
            Assert.True(overridden.trail.IsRelative);
            Assert.True(overridden.trail.DrawBefore);
            Assert.False(overridden.trail.DrawAfter);
        }

        [Fact]
        public void ParseKeepsTheCurvaturePrecisionAsAPercentage()
        {
            Scene plain = new Scene("numOfPoints=\"8\" startTime=\"5400\"");
            Scene ninety = new Scene("numOfPoints=\"8\" startTime=\"5400\" curvaturePrecisionPercent=\"90\"");
            plain.Run(5400.0);
            ninety.Run(5400.0);

            // Without the attribute, the precision is 95.
            Assert.Equal(95.0f, plain.trail.CurvaturePrecisionPercent, 3);
            Assert.Equal(90.0f, ninety.trail.CurvaturePrecisionPercent, 3);
            // At 95 percent the turns of 20 degrees at each sample are subdivided as well; at 90 they are not.
            Assert.True(plain.Segments > ninety.Segments);
        }

        [Fact]
        public void RelativeTrailRunsFromItsStartTimeToTheObject()
        {
            Scene scene = new Scene("startTime=\"1800\" color=\"1 0 0 1\"");
            scene.Run(3150.0);
            // Index of the last used vertex, the end of the final segment.
            int last = scene.Segments * 2 - 1;
            // Halfway between the samples the positions are halfway along the chords.
            Vector3d start = (Scene.Position(7000.0, 1200.0) + Scene.Position(7000.0, 1500.0)) * 0.5;
            // 3150 s lies midway between the 3000 and 3300 s samples. The tail sits at 3150 − 1800
            // = 1350 s, midway between 1200 and 1500 s.
            Vector3d live = (Scene.Position(7000.0, 3000.0) + Scene.Position(7000.0, 3300.0)) * 0.5;

            Assert.True(scene.Mesh.enabled);
            // Vertices are offsets from the object, so the tail is expected at start − live and
            // the last vertex at zero.
            Scene.Near(start - live, scene.Mesh.vertices[0]);
            Assert.Equal(Vector3.zero, scene.Mesh.vertices[last]);
            // The colour runs from clear at the tail to the full colour at the object.
            Assert.Equal(Color.clear, scene.Mesh.colors[0]);
            Assert.Equal(new Color(1.0f, 0.0f, 0.0f, 1.0f), scene.Mesh.colors[last]);
        }

        [Fact]
        public void AbsoluteTrailIsClampedToTheCoverageAndExtendedFromItsTail()
        {
            // The window [-1000, 3000] is clamped to [0, 3000]: 11 points 300 s apart.
            Scene scene = new Scene("isRelative=\"false\" startTime=\"-1000\" endTime=\"3000\" numOfPoints=\"11\" curvaturePrecisionPercent=\"0\"");
            // At 1500 s the points 0, 300, …, 1500 give five chords before the closing segment.
            scene.Run(1500.0);

            // The points up to 1500 s, and the closing segment at the object.
            Assert.Equal(6, scene.Segments);
            Scene.Near(Scene.Position(7000.0, 0.0) - Scene.Position(7000.0, 1500.0), scene.Mesh.vertices[0]);

            // The expectations put the object at 2400 s. The nine points from 0 to 2400 s give
            // eight chords plus the closing segment.
            scene.Run(1500.0, 91);

            Assert.Equal(9, scene.Segments);
            Scene.Near(Scene.Position(7000.0, 0.0) - Scene.Position(7000.0, 2400.0), scene.Mesh.vertices[0]);
            // Vertex 14 opens segment 7, the chord from 2100 to 2400 s.
            Scene.Near(Scene.Position(7000.0, 2100.0) - Scene.Position(7000.0, 2400.0), scene.Mesh.vertices[14]);
            // Vertex 17 ends the closing segment, at the object.
            Assert.Equal(Vector3.zero, scene.Mesh.vertices[17]);
        }

        [Fact]
        public void LocalTrailLiesInTheTurningFrameOfTheBodyAndCanBeProjectedToTheGround()
        {
            Scene scene = new Scene("isLocal=\"true\" startTime=\"1800\"");
            scene.satellite.positionAnimationSources = new AnimdataPosition[] { scene.Orbit(7000.0, 0.0, 10800.0, 3000.0) };
            scene.Run(3000.0);
            Vector3d live = Scene.Position(7000.0, 3000.0);
            // Earth's angle at 3000 s is 2π · 3000 / 86164.0905 ≈ 0.2188 rad. The expected vertex
            // is the live position turned back by that angle about z.
            double turn = -2.0 * Math.PI * 3000.0 / 86164.0905;

            // A local trail's mesh goes onto the body, not onto the satellite.
            Assert.Same(scene.earth, scene.Mesh.owner);
            Assert.True(scene.Mesh.inheritObjectOrientation);
            Scene.Near(new Vector3d(live.x * Math.Cos(turn) - live.y * Math.Sin(turn), live.x * Math.Sin(turn) + live.y * Math.Cos(turn), 3000.0), scene.Mesh.vertices[scene.Segments * 2 - 1]);

            scene.trail.ProjectToGround = true;
            scene.trail.ProjectionHeight = 20.0f;
            scene.Run(3000.0);

            for (int i = 0; i < scene.Segments * 2; i++)
            {
                // 20 km below each vertex lies Earth's ellipsoid.
                Vector3d vertex = new Vector3d(scene.Mesh.vertices[i].x, scene.Mesh.vertices[i].y, scene.Mesh.vertices[i].z);
                // The point 20 km nearer the centre along the same line.
                Vector3d ground = vertex.normalized * (vertex.magnitude - 20.0);
                // (x² + y²)/a² + z²/b² must equal 1 to five decimals for Earth's radii.
                Assert.Equal(1.0, (ground.x * ground.x + ground.y * ground.y) / (6378.137 * 6378.137) + ground.z * ground.z / (6356.752 * 6356.752), 5);
            }

            // With no spheroid body in the grandparent or great-grandparent, or no great-grandparent, the mesh goes onto the grandparent.
            SystemObject station = new SystemObject(new SystemObject(null, "Barycentre"), "Station");
            // For the probe's trail, the grandparent is the station and the great-grandparent is
            // the barycentre, which has no spheroid body. The station's trail has no
            // great-grandparent.
            new Trail2(new SystemObject(station, "Probe"), "probe trail", 64, true);
            Assert.Same(station, LineMesh.meshes[LineMesh.meshes.Count - 1].owner);
            new Trail2(station, "station trail", 64, true);
            Assert.Same(station.parent, LineMesh.meshes[LineMesh.meshes.Count - 1].owner);
        }

        [Fact]
        public void CameraUpdateEasesTheTrailInAndGivesTheMeshItsWidthAndPlace()
        {
            Scene scene = new Scene("thickness=\"2\"");
            // Each 0.1 s step closes 2 × 0.1 = 0.2 of the gap to 1: first 0 + 0.2 = 0.2, then 0.2
            // + 0.2 × 0.8 = 0.36.
            scene.Run(3000.0, 2, 0.1);

            Assert.True(scene.Mesh.enabled);
            Assert.Equal(2.0f, scene.Mesh.width);
            // Eased toward 1 at fadeDistanceSpeed 2 a second: 0.2 after 0.1 s, 0.36 after 0.2 s.
            Assert.Equal(0.36f, scene.LastAlpha, 4);
            // The mesh sits at the satellite's offset from the camera, as
            // LineMesh.PostCameraUpdate sets it.
            Scene.Near(scene.satellite.worldPosition - scene.camera.position, (Vector3)scene.Mesh.position);

            // A second camera in the same frame gets its own alpha, 0.2 after its first 0.1 s, not one on top of the first's.
            scene.satellite.PostCameraUpdate(Program.CreateCamera(scene.earth));
            // The alpha is kept per camera, so the new camera starts from 0.
            Assert.Equal(0.2f, scene.LastAlpha, 4);
        }

        [Fact]
        public void RunTimeControlResetsHidesShowsAndDisposes()
        {
            Scene scene = new Scene("isRelative=\"false\" startTime=\"0\" endTime=\"3000\" numOfPoints=\"11\" curvaturePrecisionPercent=\"0\"");
            scene.Run(1500.0);
            // Changing StartTime while running makes the next run resample the window.
            scene.trail.StartTime = 600.0;
            // The points now fall at 600, 840, 1080 and 1320 s.
            scene.Run(1500.0);

            // Resampled over [600, 3000], 240 s apart, up to 1500 s: 4 points and the closing segment.
            Assert.Equal(4, scene.Segments);

            LineMesh before = scene.Mesh;
            // Switching to local replaces the mesh: the old one leaves the static list and the new
            // one is owned by Earth.
            scene.trail.IsLocal = true;

            Assert.DoesNotContain(before, LineMesh.meshes);
            Assert.Same(scene.earth, scene.Mesh.owner);

            // Hide and Show reach the mesh at the next run.
            scene.trail.Hide();
            scene.Run(1500.0);
            Assert.False(scene.Mesh.enabled);

            scene.trail.Show();
            scene.Run(1500.0);
            Assert.True(scene.Mesh.enabled);

            // Disposal takes the component out of the satellite, as Component.Dispose does, and
            // leaves no mesh.
            scene.trail.Dispose();
            Assert.DoesNotContain(scene.trail, scene.satellite.components);
            Assert.Null(scene.Mesh);
        }

        [Fact]
        public void StartPrintsTheExampleTrailEndingAtTheObject()
        {
            // The example files are looked up beside the test binaries.
            string trail = Path.Combine(AppContext.BaseDirectory, "examples", "trail.xml");
            string positions = Path.Combine(AppContext.BaseDirectory, "examples", "positions.txt");
            StringWriter output = new StringWriter();
            TextWriter standardOutput = System.Console.Out;
            // The static list is emptied first; otherwise meshes left by other tests would be
            // printed too.
            LineMesh.meshes.Clear();
            System.Console.SetOut(output);
            // Time 3000 s, 20 frames of 10 s each.
            int result = Program.Main(new string[] { trail, positions, "3000", "20", "10" });
            System.Console.SetOut(standardOutput);
            string[] lines = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal(0, result);
            Assert.StartsWith("Satellite trail2: enabled True, width 0.75,", lines[0]);
            Assert.StartsWith("segment 0: ", lines[1]);
            // The first segment starts clear at the tail. The last ends at the object, whose alpha
            // after twenty eases of 0.005 × 10 = 0.05 each is 1 − 0.95^20 ≈ 0.642.
            Assert.Contains(" [0 0 0 0] -> ", lines[1]);
            // The colour at the object, its alpha eased in over 20 frames of 10 s at fadeDistanceSpeed 0.005.
            Assert.EndsWith("-> (0 0 0) [0.2 0.8 1 0.642]", lines[lines.Length - 1]);
            // No arguments fail the count check.
            Assert.Equal(2, Program.Main(new string[0]));
            // A missing file makes Load return false through the caught IOException.
            Assert.Equal(2, Program.Main(new string[] { "missing.xml", positions, "3000", "20", "10" }));
        }
    }
}
