/*
 * Checks Trail2 through the Scene helper. Each test builds Earth, a satellite on a 7000-radius
 * orbit with a 5400 s period, and a trail read from XML attributes, runs frames up to a given
 * time, then reads the last line mesh owned by the satellite or Earth. Vertices are positions
 * relative to the object, two per drawn segment, so index 0 is the trail's earliest end and
 * Segments*2-1 its latest. The tests cover source choice, window placement, drawBefore/drawAfter,
 * hiding and alpha.
 */
using System.Linq;
using Common;
using Explorer.Animation;
using Explorer.Objects;
using UnityEngine;
using Xunit;

namespace Explorer.Tests
{
    /// <summary>
    /// The rules and branches that Trail2's jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SourceIsTheEnabledOneCoveringTheTimeWithTheLatestStartAndNoneHidesTheTrail()
        {
            // With startTime 1800, the trail at time 3000 reaches back to 1200, which is exactly
            // where the 8000-radius source begins.
            Scene scene = new Scene("startTime=\"1800\"");
            AnimdataPosition disabled = scene.Orbit(9000.0, 2400.0, 6000.0);
            disabled.isEnabled = false;
            // At 3000, the 7000 source (from 0) and the 8000 source (from 1200) both cover the
            // time. The disabled source starts latest, at 2400, so picking the 8000 source shows
            // that disabled sources are skipped.
            scene.satellite.positionAnimationSources = new AnimdataPosition[] { scene.Orbit(7000.0, 0.0, 10800.0), scene.Orbit(8000.0, 1200.0, 6000.0), disabled };
            scene.Run(3000.0);

            Assert.Equal(8000.0, scene.satellite.worldPosition.magnitude, 6);
            // The trail's start is taken from the chosen 8000 orbit at 1200, not from the 7000
            // orbit.
            Scene.Near(Scene.Position(8000.0, 1200.0) - Scene.Position(8000.0, 3000.0), scene.Mesh.vertices[0]);

            // No source covers 20000 (the longest ends at 10800), so the mesh must be disabled.
            scene.Run(20000.0);
            Assert.False(scene.Mesh.enabled);
        }

        [Fact]
        public void AbsoluteTrailPastItsWindowShowsTheWholeWindowOnlyWhenDrawingBefore()
        {
            // Time 5100 lies past the absolute window 0–3000, so the whole window lies behind the
            // object.
            Scene before = new Scene("isRelative=\"false\" startTime=\"0\" endTime=\"3000\" numOfPoints=\"11\" curvaturePrecisionPercent=\"0\"");
            Scene after = new Scene("isRelative=\"false\" startTime=\"0\" endTime=\"3000\" drawBefore=\"false\" drawAfter=\"true\"");
            before.Run(5100.0);
            after.Run(5100.0);

            Scene.Near(Scene.Position(7000.0, 0.0) - Scene.Position(7000.0, 5100.0), before.Mesh.vertices[0]);
            // The last vertex sits at the window's end, 3000, measured from the object at 5100.
            Scene.Near(Scene.Position(7000.0, 3000.0) - Scene.Position(7000.0, 5100.0), before.Mesh.vertices[before.Segments * 2 - 1]);
            // With only drawAfter, nothing of a window that lies wholly in the past can be drawn.
            Assert.False(after.Mesh.enabled);
        }

        [Fact]
        public void AbsoluteTrailDrawingOnlyAheadKeepsRunningFromTheObjectAsTimeMoves()
        {
            // The window 1000–5000 is fixed in absolute time, so from 2000 the trail runs from the
            // object up to 5000.
            Scene scene = new Scene("isRelative=\"false\" drawBefore=\"false\" drawAfter=\"true\" startTime=\"1000\" endTime=\"5000\" numOfPoints=\"26\" curvaturePrecisionPercent=\"0\"");
            scene.Run(2000.0, 5);
            Vector3 end = scene.Mesh.vertices[scene.Segments * 2 - 1];

            Assert.Equal(Vector3.zero, scene.Mesh.vertices[0]);
            Assert.True(scene.Segments > 15);
            // At 5000 the orbit is about 200 degrees past 2000, a chord near 13800 on radius 7000,
            // so more than 10000 shows that the trail reaches the far end of the window.
            Assert.True(new Vector3d(end.x, end.y, end.z).magnitude > 10000.0);
        }

        [Fact]
        public void DrawBeforeAndDrawAfterChooseTheSidesOfTheLivePoint()
        {
            Scene neither = new Scene("drawBefore=\"false\"");
            Scene after = new Scene("drawBefore=\"false\" drawAfter=\"true\" endTime=\"1800\" color=\"1 0 0 1\" fadeFrontColor=\"0 0 1 0\"");
            // startTime and endTime of 1800 around 3000 give a span from 1200 to 4800.
            Scene both = new Scene("startTime=\"1800\" drawAfter=\"true\" endTime=\"1800\" curvaturePrecisionPercent=\"0\"");
            neither.Run(3000.0);
            after.Run(3000.0);
            both.Run(3000.0);

            Assert.False(neither.Mesh.enabled);
            Assert.Equal(Vector3.zero, after.Mesh.vertices[0]);
            Scene.Near(Scene.Position(7000.0, 4800.0) - Scene.Position(7000.0, 3000.0), after.Mesh.vertices[after.Segments * 2 - 1]);
            // The front end takes fadeFrontColor, not the base color red.
            Assert.Equal(new Color(0.0f, 0.0f, 1.0f, 0.0f), after.Mesh.colors[after.Segments * 2 - 1]);
            // The segment that holds the live time is split there: one ends at the object, the next begins at it.
            int split = Enumerable.Range(0, both.Segments).First(i => both.Mesh.vertices[i * 2 + 1].Equals(Vector3.zero));
            // The split leaves no gap: the segment after the split begins at the object.
            Assert.Equal(Vector3.zero, both.Mesh.vertices[split * 2 + 2]);
            Assert.Equal(Color.white, both.Mesh.colors[split * 2 + 1]);
            Scene.Near(Scene.Position(7000.0, 1200.0) - Scene.Position(7000.0, 3000.0), both.Mesh.vertices[0]);
            Scene.Near(Scene.Position(7000.0, 4800.0) - Scene.Position(7000.0, 3000.0), both.Mesh.vertices[both.Segments * 2 - 1]);
        }

        [Fact]
        public void LocalTrailDrawsNothingWhereItsBodyHasNoOrientationData()
        {
            Scene scene = new Scene("isLocal=\"true\"");
            scene.earth.orientationAnimationSource = null;
            scene.Run(3000.0);

            // Without orientation data on Earth, a local trail must draw zero segments rather than
            // fall back to something else.
            Assert.Equal(0, scene.Segments);
        }

        [Theory]
        [InlineData("none")]
        [InlineData("doShowTrails")]
        [InlineData("isSuppressed")]
        [InlineData("animationIsActive")]
        [InlineData("isSuppressedCompletely")]
        [InlineData("isActive")]
        public void TrailIsHiddenByTheCameraTheObjectOrTheComponent(string reason)
        {
            // Only the isActive case sets an attribute. The other reasons are set on the camera
            // settings or the object.
            Scene scene = new Scene(reason == "isActive" ? "isActive=\"false\"" : "");
            scene.camera.settings.doShowTrails = reason != "doShowTrails";
            scene.satellite.isSuppressed[scene.camera] = reason == "isSuppressed";
            scene.satellite.isSuppressedCompletely = reason == "isSuppressedCompletely";
            scene.Run(3000.0);

            // animationIsActive is cleared after the run, so PostCameraUpdate alone must hide the
            // mesh without another frame.
            if (reason == "animationIsActive")
            {
                scene.satellite.animationIsActive = false;
                scene.satellite.PostCameraUpdate(scene.camera);
            }

            Assert.Equal(reason == "none", scene.Mesh.enabled);
        }

        [Fact]
        public void AlphaEasesInAndOutWithTheCamerasDistance()
        {
            Scene scene = new Scene("");
            // Two frames at 0.1 s steps give the base alpha 0.36 that the later cases are compared
            // with.
            scene.Run(3000.0, 2, 0.1);
            Assert.Equal(0.36f, scene.LastAlpha, 4);

            // Looking at Earth from 50 km: within fadeDistance (85 km at a field of view of 60 degrees).
            scene.camera.position = new Vector3d(0.0, 0.0, 50.0);
            scene.Run(3000.0, 1, 0.1);
            Assert.Equal(0.288f, scene.LastAlpha, 4);

            // Looking elsewhere, the distance to the object counts.
            scene.camera.lookTarget = null;
            scene.Run(3000.0, 1, 0.1);
            Assert.Equal(0.4304f, scene.LastAlpha, 4);

            scene.camera.position = scene.satellite.worldPosition;
            scene.Run(3000.0, 1, 0.1);
            // With the camera at the object itself, the trail fades out fully.
            Assert.Equal(0.0f, scene.LastAlpha);
        }

        [Fact]
        public void SelectedOrHighlightedTrailIsBrighterUpToFullAlpha()
        {
            Scene scene = new Scene("");
            SelectionManager.Get().selected = scene.satellite;
            scene.Run(3000.0, 2, 0.1);
            // The selection is a single shared instance, so clearing it keeps it from reaching
            // later tests.
            SelectionManager.Get().selected = null;

            // 0.36 times 1.5; the boost does not build up over the frames.
            Assert.Equal(0.54f, scene.LastAlpha, 4);

            scene.satellite.isHighlighted[scene.camera] = true;
            // Highlighting on top of the 1.5 boost is capped at full alpha 1.0.
            scene.Run(3000.0, 1, 1.0);
            Assert.Equal(1.0f, scene.LastAlpha);
        }
    }
}
