/*
 * Draws the path of an animated object as a coloured line mesh, sampled from the position
 * animation source that covers the current or chosen time. Each Update picks that source and works
 * out the time window and sample spacing in UpdateStartAndEnd. It then checks that the samples are
 * available, fills pointList (either resampling in full or extending from tailId, with extra
 * points where the path bends), and turns the points into segment vertices and colours in
 * BuildVertices. PostCameraUpdate then runs per camera: it scales the colours' alpha by a
 * per-camera distance fade into alphaColors and hands them to the line mesh, so it relies on
 * Update having filled the arrays first. The sampling methods share the scratch states
 * tempPositionState and tempOrientationState: each GetStateAtTime call overwrites them and
 * AddPoint reads them, so a point must be added straight after fetching the state at its time.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Common;
using Common.Xml;
using Common.Time;
using EcmaScript;
using UnityEngine;
using Explorer.Animation;
using Explorer.Camera;
using Explorer.Content;

namespace Explorer.Objects
{
    /// <summary>
    /// Positions come from the parent SystemObject's animation sources. The mesh lives on that
    /// parent, or in local mode on an ancestor with a spheroid body.
    /// </summary>
    public class Trail2 : Component
    {
        #region lifetime

        /// <summary>
        /// numOfPoints fixes the base sample count and the initial array sizes. isLocal chooses
        /// where the mesh lives and must be assigned before ResetLineMesh runs below.
        /// </summary>
        public Trail2(SystemObject parent, string id, int numOfPoints, bool isLocal)
            : base(parent, id)
        {
            this.isLocal = isLocal;
            this.numOfPoints = numOfPoints;

            // Vertices are stored in pairs, one pair per segment, so n points need about 2n slots
            // once the segment around the current time is split in two. CheckArraySizes grows the
            // array when curvature points push the count higher.
            this.vertices = new Vector3[this.numOfPoints * 2];
            this.colors = new Color[this.vertices.Length];
            // alphaColors is the camera-specific copy of colors and must keep the same length as
            // vertices, since both go to the mesh together.
            this.alphaColors = new Color[this.vertices.Length];
            this.pointList = new List<Point>();

            // The per-camera fade value starts at zero, so a trail fades in from invisible the
            // first time a camera sees it.
            this.fadeDistanceAlpha = new DependentState<float>(0.0f);

            this.ResetLineMesh();
        }

        public override string TypeName()
        {
            return "Trail2";
        }

        #endregion

        #region properties

        /// <summary>
        /// Read by RenderTrail on every camera pass, so a change shows without resampling.
        /// </summary>
        [ExposedMember]
        public float Thickness
        {
            get { return this.thickness; }
            set { this.thickness = value; }
        }

        [ExposedMember]
        public Color Color
        {
            get { return this.color; }
            set { this.color = value; }
        }

        [ExposedMember]
        public bool IsFading
        {
            get { return this.isFading; }
            set { this.isFading = value; }
        }
        
        [ExposedMember]
        public Color FadeBackColor
        {
            get { return this.fadeBackColor; }
            set { this.fadeBackColor = value; }
        }
        
        [ExposedMember]
        public Color FadeFrontColor
        {
            get { return this.fadeFrontColor; }
            set { this.fadeFrontColor = value; }
        }

        /// <summary>
        /// Compared in UpdateAlphaVisibility against the camera distance times the tangent of half
        /// the field of view. Parse multiplies the XML value by tan 30°, while this setter stores
        /// the value as given.
        /// </summary>
        [ExposedMember]
        public double FadeDistance
        {
            get { return this.fadeDistance; }
            set { this.fadeDistance = value; }
        }

        /// <summary>
        /// Easing rate: each camera pass closes a fraction fadeDistanceSpeed × frame delta of the
        /// gap to the target alpha, e.g. 2 × 0.016 s = 3.2%.
        /// </summary>
        [ExposedMember]
        public float FadeDistanceSpeed
        {
            get { return this.fadeDistanceSpeed; }
            set { this.fadeDistanceSpeed = value; }
        }

        /// <summary>
        /// Setters that change which times are sampled call ResetTrail, so the next Update
        /// resamples the whole trail instead of extending points taken under the old settings.
        /// </summary>
        [ExposedMember]
        public bool DrawAfter
        {
            get { return this.drawAfter; }
            set 
            { 
                this.drawAfter = value;
                this.ResetTrail();
            }
        }
        
        [ExposedMember]
        public bool DrawBefore
        {
            get { return this.drawBefore; }
            set
            { 
                this.drawBefore = value;
                this.ResetTrail();
            }
        }
        
        [ExposedMember]
        public double StartTime
        {
            get { return this.startTime; }
            set
            {
                this.startTime = value;
                this.ResetTrail();
            }
        }
        
        [ExposedMember]
        public double EndTime
        {
            get { return this.endTime; }
            set
            {
                this.endTime = value;
                this.ResetTrail();
            }
        }

        [ExposedMember]
        public bool IsRelative
        {
            get { return this.isRelative; }
            set
            {
                this.isRelative = value;
                this.ResetTrail();
            }
        }

        /// <summary>
        /// Stored as a fraction and compared with the dot product of the unit velocities at
        /// neighbouring samples. The default 95% (0.95) subdivides an interval when the direction
        /// turns by more than about 18°.
        /// </summary>
        [ExposedMember]
        public float CurvaturePrecisionPercent
        {
            get { return this.curvaturePrecision * 100.0f; }
            set
            {
                this.curvaturePrecision = value / 100.0f;
                this.ResetTrail();
            }
        }

        /// <summary>
        /// Maximum bisection depth in CheckCurvatureRecursively. Depth r can add up to 2^r − 1
        /// points per sample interval, so the default 10 allows up to 1023.
        /// </summary>
        [ExposedMember]
        public int CurvaturePrecisionPasses
        {
            get { return this.curvaturePrecisionPasses; }
            set
            {
                this.curvaturePrecisionPasses = value;
                this.ResetTrail();
            }
        }
        
        /// <summary>
        /// A tailId of -1 sends the next Update down the full-sampling path in both
        /// CheckIfAnimdataIsReady and RetrievePositions.
        /// </summary>
        [ExposedFunction]
        public void ResetTrail()
        {
            this.tailId = -1;
            this.pointList.Clear();
        }

        /// <summary>
        /// Switching modes moves the mesh to a different object and changes the frame the points
        /// are stored in, so the mesh is rebuilt and the points are dropped.
        /// </summary>
        [ExposedMember]
        public bool IsLocal
        {
            get { return this.isLocal; }
            set 
            { 
                this.isLocal = value;
                this.ResetLineMesh();
                this.ResetTrail();
            }
        }

        /// <summary>
        /// Acts only in local mode, where AddPoint places each point on the reference ellipsoid
        /// raised by ProjectionHeight.
        /// </summary>
        [ExposedMember]
        public bool ProjectToGround
        {
            get { return this.projectToGround; }
            set
            { 
                this.projectToGround = value;
                this.ResetTrail();
            }
        }
        
        /// <summary>
        /// Applied only as points are added, and no reset is made, so points already held on the
        /// incremental path keep the old height until they are resampled.
        /// </summary>
        [ExposedMember]
        public float ProjectionHeight
        {
            get { return this.projectionHeight; }
            set { this.projectionHeight = value; }
        }

        #endregion

        #region public static methods

        /// <summary>
        /// numOfPoints and isLocal are read first because the constructor needs them to size the
        /// arrays and to choose the mesh owner. All other attributes go through the instance Parse.
        /// </summary>
        public static Trail2 Parse(XmlElement rootElem, SystemObject parent)
        {
            string id = XmlParser.ParseStringAttribute("id", rootElem, string.Empty);
            int numOfPoints = XmlParser.ParseIntAttribute("numOfPoints", rootElem, 64);
            bool isLocal = XmlParser.ParseBoolAttribute("isLocal", rootElem, false);

            Trail2 trail = new Trail2(parent, id, numOfPoints, isLocal);
            trail.Parse(rootElem);

            return trail;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Each attribute defaults to the current field value, so a missing attribute leaves the
        /// field as it was.
        /// </summary>
        public override void Parse(XmlElement rootElem)
        {
            this.color = XmlParser.ParseColorAttribute("color", rootElem, this.color);
            this.fadeBackColor = XmlParser.ParseColorAttribute("fadeBackColor", rootElem, this.fadeBackColor);
            this.fadeFrontColor = XmlParser.ParseColorAttribute("fadeFrontColor", rootElem, this.fadeFrontColor);
            this.thickness = XmlParser.ParseFloatAttribute("thickness", rootElem, this.thickness);
            // When both forms are given, the plain startTime attribute wins, because it is parsed
            // second with the UTC result as its default. endTime works the same way.
            this.startTime = XmlParser.ParseUtcAttribute("startTimeUtc", rootElem, this.startTime);
            this.startTime = XmlParser.ParseDoubleAttribute("startTime", rootElem, this.startTime);
            this.endTime = XmlParser.ParseUtcAttribute("endTimeUtc", rootElem, this.endTime);
            this.endTime = XmlParser.ParseDoubleAttribute("endTime", rootElem, this.endTime);
            this.isRelative = XmlParser.ParseBoolAttribute("isRelative", rootElem, this.isRelative);
            this.isFading = XmlParser.ParseBoolAttribute("isFading", rootElem, this.isFading);
            this.drawBefore = XmlParser.ParseBoolAttribute("drawBefore", rootElem, this.drawBefore);
            this.drawAfter = XmlParser.ParseBoolAttribute("drawAfter", rootElem, this.drawAfter);
            // The XML holds a percentage, as does the default passed here, and is stored as a
            // fraction, matching the CurvaturePrecisionPercent property.
            this.curvaturePrecision = XmlParser.ParseFloatAttribute("curvaturePrecisionPercent", rootElem, this.curvaturePrecision * 100.0f) / 100.0f;
            this.curvaturePrecisionPasses = XmlParser.ParseIntAttribute("curvaturePrecisionPasses", rootElem, this.curvaturePrecisionPasses);
            // The value, or the current field as its default, is multiplied by tan 30° ≈ 0.577, so
            // the default 85 becomes about 49.07. With a 60° field of view, UpdateAlphaVisibility
            // then reaches full alpha at a camera distance of 85.
            this.fadeDistance = XmlParser.ParseDoubleAttribute("fadeDistance", rootElem, this.fadeDistance) * Mathf.Tan(30.0f * Mathf.Deg2Rad); 
            this.fadeDistanceSpeed = XmlParser.ParseFloatAttribute("fadeDistanceSpeed", rootElem, this.fadeDistanceSpeed);
            this.projectToGround = XmlParser.ParseBoolAttribute("projectToGround", rootElem, this.projectToGround);
            this.projectionHeight = XmlParser.ParseFloatAttribute("projectionHeight", rootElem, this.projectionHeight);

            base.Parse(rootElem);
        }

        /// <summary>
        /// Rebuilds the points and vertices for the current time. needRender tells PostCameraUpdate
        /// whether anything valid was produced.
        /// </summary>
        public override void Update()
        {
            if (!this.parent.isSuppressedCompletely && this.isActive)
            {
                AnimdataPosition animdataPosition = null;
                AnimdataOrientation animdataOrientation = null;
                this.needRender = true;
                double currentTime = 0.0;

                //Use the enabled animation source covering the time with the latest coverage start
                for (int i = this.parent.positionAnimationSources.Length - 1; i >= 0; i--)
                {
                    // Sources that are not AnimdataPosition are skipped.
                    AnimdataPosition animDataSource = this.parent.positionAnimationSources[i] as AnimdataPosition;
                    if (animDataSource != null)
                    {
                        // A relative trail tests coverage at the current time. An absolute trail
                        // tests it at the midpoint of its range, e.g. startTime 100 and endTime
                        // 200 give 150.
                        if (this.isRelative)
                        {
                            currentTime = TimeManager.Get().time;
                        }
                        else
                        {
                            currentTime = (this.endTime - this.startTime) / 2.0 + this.startTime;
                        }

                        if (animDataSource.isEnabled && 
                            currentTime >= animDataSource.GetCoverageStart() &&
                            currentTime <= animDataSource.GetCoverageEnd())
                        {
                            // Ties keep the source met first in this backward walk, the later one
                            // in the array, since the comparison is strict. The chosen coverage is
                            // cached for UpdateStartAndEnd.
                            if (animdataPosition == null)
                            {
                                animdataPosition = animDataSource;
                                this.coverageStart = animdataPosition.GetCoverageStart();
                                this.coverageEnd = animdataPosition.GetCoverageEnd();
                            }
                            else if (animdataPosition.GetCoverageStart() < animDataSource.GetCoverageStart())
                            {
                                animdataPosition = animDataSource;
                                this.coverageStart = animdataPosition.GetCoverageStart();
                                this.coverageEnd = animdataPosition.GetCoverageEnd();
                            }
                        }
                    }
                }
                
                // Without a source or its parent body nothing can be placed; BuildVertices needs
                // that body's world position for its offset.
                if (animdataPosition == null ||
                    animdataPosition.GetParentBody() == null)
                {
                    this.needRender = false;
                    return;
                }
                else if (this.isLocal)
                {
                    // Local trails store points in the reference object's frame, so they need its
                    // orientation at every sample time.
                    animdataOrientation = this.referenceObject.orientationAnimationSource as AnimdataOrientation;

                    if (animdataOrientation == null)
                    {
                        return;
                    }
                }

                // Sets startBound, endBound, step and numOfPointsAvailable, which every call below
                // reads.
                bool hasStartAndEnd = this.UpdateStartAndEnd();

                if (!hasStartAndEnd)
                {
                    this.needRender = false;
                    return;
                }

                bool indexIsValid = false;

                // A fresh trail (tailId below zero), every relative trail and an absolute trail
                // that does not draw before (its startBound moves with the time) are sampled in
                // full; only an absolute trail drawing before with points already present is
                // extended from the tail.
                if (this.tailId < 0 ||
                    this.isRelative ||
                    !this.drawBefore)
                {
                    indexIsValid = this.CheckIfAnimdataIsReady(animdataPosition, animdataOrientation, false);
                }
                else
                {
                    // The incremental check starts five points past the tail rather than right
                    // after it.
                    indexIsValid = this.CheckIfAnimdataIsReady(animdataPosition, animdataOrientation, true, 5);
                }

                // When the data is not ready, the previous points stay and are drawn again below.
                if (indexIsValid)
                {
                    if (this.tailId < 0 ||
                        this.isRelative ||
                        !this.drawBefore)
                    {
                        this.RetrievePositions(animdataPosition, animdataOrientation, false);
                    }
                    else
                    {
                        this.RetrievePositions(animdataPosition, animdataOrientation);
                    }
                }
                
                if (this.pointList.Count > 0)
                {
                    // Arrays are grown before BuildVertices writes into them.
                    this.CheckArraySizes();
                    this.BuildVertices(animdataPosition);
                }

            }
            else
            {
                this.needRender = false;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Any existing mesh is disposed first, so a trail owns only one mesh at a time.
        /// </summary>
        private void ResetLineMesh()
        {
            if (this.lineMesh != null)
            {
                this.lineMesh.Dispose();
                this.lineMesh = null;
            }

            // In local mode the mesh goes onto the nearest grandparent or great-grandparent that
            // has a spheroid body, or onto the grandparent when neither has one.
            if (this.isLocal)
            {
                if (this.parent.parent.GetSpheroidBody() != null)
                {
                    this.referenceObject = this.parent.parent;
                }
                else if (this.parent.parent.parent != null &&
                    this.parent.parent.parent.GetSpheroidBody() != null)
                {
                    this.referenceObject = this.parent.parent.parent;
                }
                else
                {
                    Console.Get().Write("[Trail2] Error: Could not find spheroid body in parents.", false);
                    this.referenceObject = this.parent.parent;
                }

                // The mesh inherits the reference object's orientation, matching AddPoint, which
                // stores local points with that orientation removed.
                this.lineMesh = new LineMesh(this.referenceObject, this.parent.id + " trail2 (on " + this.referenceObject.id + ")");
                this.lineMesh.inheritObjectOrientation = true;
            }
            else
            {
                this.lineMesh = new LineMesh(this.parent, this.parent.id + " trail2");
            }
        }

        /// <summary>
        /// Sets the drawn window [startBound, endBound], the sample spacing step and the number of
        /// samples due (numOfPointsAvailable). Returns false when nothing should be drawn.
        /// </summary>
        private bool UpdateStartAndEnd()
        {
            if (!this.drawBefore &&
                !this.drawAfter)
            {
                this.numOfPointsAvailable = this.numOfPoints;
                return false;
            }

            double currentTime = TimeManager.Get().time;
            double tempStart = 0.0;
            double tempEnd = 0.0;

            // In relative mode, startTime and endTime are durations before and after now, and a
            // disabled side has its field zeroed here. Example: now 1000 and startTime 60, drawing
            // before only, give the window 940 to 1000.
            if (this.isRelative)
            {
                if (!this.drawAfter)
                {
                    this.endTime = 0.0;
                }
                if (!this.drawBefore)
                {
                    this.startTime = 0.0;
                }
                
                if (this.drawBefore)
                {
                    this.startBound = currentTime - this.startTime;
                }
                else
                {
                    this.startBound = currentTime;
                }

                if (this.drawAfter)
                {
                    this.endBound = currentTime + this.endTime;
                }
                else
                {
                    this.endBound = currentTime;
                }

                this.numOfPointsAvailable = this.numOfPoints;
            }
            else
            {
                // Absolute mode clips the requested times to the source's coverage.
                tempStart = DoubleUtil.Max(this.startTime, this.coverageStart);
                tempEnd = DoubleUtil.Min(this.endTime, this.coverageEnd);

                // Example: a clipped span of 0 to 100, now 25 and drawing before only give the
                // window 0 to 25 and percentage 0.25. With 64 points, floor(63 × 0.25 + 1) = 16
                // samples are due.
                if (tempStart < currentTime &&
                    currentTime < tempEnd)
                {
                    if (this.drawBefore)
                    {
                        this.startBound = tempStart;
                    }
                    else
                    {
                        this.startBound = currentTime;
                    }

                    if (this.drawAfter)
                    {
                        this.endBound = tempEnd;
                    }
                    else
                    {
                        this.endBound = currentTime;
                    }

                    float percentage = (float)((this.endBound - this.startBound) / (tempEnd - tempStart));
                    this.numOfPointsAvailable = Mathf.FloorToInt((this.numOfPoints - 1) * percentage + 1);
                }
                else if (currentTime > tempEnd && this.drawBefore && currentTime <= this.coverageEnd ||
                    currentTime < tempStart && this.drawAfter && currentTime >= this.coverageStart)
                {
                    // Reached when now lies past the end while drawing before, or before the start
                    // while drawing after, yet still inside coverage: the whole clipped span is
                    // drawn. && binds tighter than ||, so these are two separate cases.
                    this.startBound = tempStart;
                    this.endBound = tempEnd;
                    this.numOfPointsAvailable = this.numOfPoints;
                }
                else
                {
                    // All other cases draw nothing this frame.
                    return false;
                }
            }
            
            // The window is kept inside the source's coverage.
            this.startBound = DoubleUtil.Max(this.startBound, this.coverageStart);
            this.endBound = DoubleUtil.Min(this.endBound, this.coverageEnd);

            // The relative step spans the current window, so sample times slide with now and need
            // full resampling. The absolute step spans the whole clipped range, so sample i keeps
            // its time as now advances, which lets RetrievePositions extend from tailId. Example:
            // 0 to 100 with 64 points gives a step of about 1.587.
            if (this.isRelative)
            {
                this.step = (this.endBound - this.startBound) / (this.numOfPoints - 1);
            }
            else
            {
                this.step = (tempEnd - tempStart) / (this.numOfPoints - 1);
            }

            return true;
        }

        /// <summary>
        /// Returns false if any due sample inside the source's coverage, or the sample at the
        /// current time, lacks a valid position (or orientation in local mode). Samples outside
        /// coverage are skipped rather than failing, and with nothing to check the result stays
        /// true. It overwrites the shared temp states, which RetrievePositions fetches again before
        /// adding points.
        /// </summary>
        private bool CheckIfAnimdataIsReady(AnimdataPosition animdataPosition, AnimdataOrientation animdataOrientation, bool update = true, int bufferPoints = 0)
        {
            bool isReady = true;
            double tempTime = 0.0;
            bool tempPositionIsValid = false;
            bool tempOrientationIsValid = false;
            int startId = 0;

            if (update)
            {
                // The incremental check starts past the tail plus bufferPoints, capped at the last
                // index. The loop end lets the check look bufferPoints beyond numOfPointsAvailable
                // but never beyond numOfPoints.
                startId = Mathf.Min(this.tailId + 1 + bufferPoints, this.numOfPoints - 1);
            }

            for (int i = startId; i < Mathf.Min(this.numOfPointsAvailable + bufferPoints, this.numOfPoints); i++)
            {
                tempTime = this.startBound + i * this.step;

                if (tempTime < animdataPosition.GetCoverageStart() ||
                    tempTime > animdataPosition.GetCoverageEnd())
                {
                    continue;
                }

                animdataPosition.GetStateAtTime(ref this.tempPositionState, out tempPositionIsValid, tempTime);
                
                if (this.isLocal)
                {
                    animdataOrientation.GetStateAtTime(ref this.tempOrientationState, out tempOrientationIsValid, tempTime);
                }

                if (tempPositionIsValid &&
                    (this.isLocal && tempOrientationIsValid ||
                    !this.isLocal))
                {
                    isReady = true;
                }
                else
                {
                    isReady = false;
                    break;
                }
            }

            //Check end of trail
            tempTime = DoubleUtil.Max(DoubleUtil.Min(TimeManager.Get().time, this.endBound), this.startBound);

            // tempTime is now clamped to the window, the same time RetrievePositions uses for the
            // dynamic point. Outside the source's coverage it is not checked.
            if (tempTime < animdataPosition.GetCoverageStart() ||
                tempTime > animdataPosition.GetCoverageEnd())
            {
                return isReady;
            }

            animdataPosition.GetStateAtTime(ref this.tempPositionState, out tempPositionIsValid, tempTime);

            if (this.isLocal)
            {
                animdataOrientation.GetStateAtTime(ref this.tempOrientationState, out tempOrientationIsValid, tempTime);
            }

            if (!tempPositionIsValid ||
                (this.isLocal && !tempOrientationIsValid))
            {
                isReady = false;
            }

            return isReady;
        }

        /// <summary>
        /// Bisects [time, nextTime] while the unit velocities at its ends differ more than
        /// curvaturePrecision allows, adding midpoints to pointList. The first half is handled
        /// before the midpoint is added and the second half after, so points stay in time order,
        /// which BuildVertices relies on. Callers ignore the return value.
        /// </summary>
        private bool CheckCurvatureRecursively(AnimdataPosition animdataPosition, AnimdataOrientation animdataOrientation, double time, double nextTime, int recursions)
        {
            // Zero remaining passes ends the recursion.
            if (recursions <= 0)
            {
                return false;
            }

            bool positionIsValid = false;
            bool orientationIsValid = false;

            animdataPosition.GetStateAtTime(ref this.tempPositionState, out positionIsValid, time);

            if (!positionIsValid)
            {
                return false;
            }

            Vector3d velocity = this.tempPositionState.velocity.normalized;

            // The first velocity was copied out, since this fetch overwrites the shared state.
            animdataPosition.GetStateAtTime(ref this.tempPositionState, out positionIsValid, nextTime);

            if (!positionIsValid)
            {
                return false;
            }

            Vector3d nextVelocity = this.tempPositionState.velocity.normalized;

            // Example: with precision 0.95, a 20° turn gives cos 20° ≈ 0.940 and splits, while a
            // 15° turn gives 0.966 and does not.
            if (Vector3d.Dot(velocity, nextVelocity) < this.curvaturePrecision)
            {
                double middleTime = (nextTime - time) / 2.0 + time;
                this.CheckCurvatureRecursively(animdataPosition, animdataOrientation, time, middleTime, recursions - 1);
                // The recursion above overwrote the shared state, so the midpoint is fetched again
                // right before AddPoint reads it.
                animdataPosition.GetStateAtTime(ref this.tempPositionState, out positionIsValid, middleTime);

                if (this.isLocal)
                {
                    animdataOrientation.GetStateAtTime(ref this.tempOrientationState, out orientationIsValid, middleTime);
                }

                if (!positionIsValid ||
                    this.isLocal && !orientationIsValid)
                {
                    return false;
                }

                this.AddPoint(middleTime);
                this.CheckCurvatureRecursively(animdataPosition, animdataOrientation, middleTime, nextTime, recursions - 1);
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Samples the times startBound + i × step into pointList, either from scratch or
        /// continuing after tailId. It then refreshes the dynamic point at the current time and the
        /// start point at startBound, both of which are kept outside the list.
        /// </summary>
        private void RetrievePositions(AnimdataPosition animdataPosition, AnimdataOrientation animdataOrientation, bool update = true)
        {
            double tempTime = 0.0;
            double nextTempTime = 0.0;
            bool tempPositionIsValid = false;
            bool tempOrientationIsValid = false;
            int startId = 0;

            if (update)
            {
                startId = this.tailId + 1;
            }
            else
            {
                this.pointList.Clear();
            }

            for (int i = startId; i < this.numOfPointsAvailable; i++)
            {
                tempTime = this.startBound + i * this.step;

                animdataPosition.GetStateAtTime(ref this.tempPositionState, out tempPositionIsValid, tempTime);

                if (this.isLocal)
                {
                    animdataOrientation.GetStateAtTime(ref this.tempOrientationState, out tempOrientationIsValid, tempTime);
                }

                if (!tempPositionIsValid ||
                    (this.isLocal && !tempOrientationIsValid))
                {
                    // The first invalid sample ends the pass, so tailId marks the last point of an
                    // unbroken run and the next incremental pass resumes right after it.
                    break;
                }

                this.AddPoint(tempTime);
                this.tailId = i;

                // Curvature points go between this sample and the next; the last index has no next
                // sample.
                if (i < this.numOfPoints - 1)
                {
                    nextTempTime = this.startBound + (i + 1) * this.step;
                    this.CheckCurvatureRecursively(animdataPosition, animdataOrientation, tempTime, nextTempTime, this.curvaturePrecisionPasses);
                }
            }

            //check end of trail
            tempTime = DoubleUtil.Max(DoubleUtil.Min(TimeManager.Get().time, this.endBound), this.startBound);
            animdataPosition.GetStateAtTime(ref this.tempPositionState, out tempPositionIsValid, tempTime);

            if (this.isLocal)
            {
                animdataOrientation.GetStateAtTime(ref this.tempOrientationState, out tempOrientationIsValid, tempTime);
            }

            if (!tempPositionIsValid ||
                (this.isLocal && !tempOrientationIsValid))
            {
                return;
            }

            // The dynamic point is the head of the trail, at now clamped to the window;
            // BuildVertices splits the segment around it.
            this.AddPoint(tempTime, true);

            tempTime = this.startBound;
            animdataPosition.GetStateAtTime(ref this.tempPositionState, out tempPositionIsValid, tempTime);

            if (this.isLocal)
            {
                animdataOrientation.GetStateAtTime(ref this.tempOrientationState, out tempOrientationIsValid, tempTime);
            }

            if (!tempPositionIsValid ||
                (this.isLocal && !tempOrientationIsValid))
            {
                return;
            }

            // BuildVertices uses the start point only when no list segment was drawn. If the
            // dynamic fetch failed above, the start point keeps its old value.
            this.AddPoint(tempTime, false, true);
        }

        /// <summary>
        /// Builds the point from the shared tempPositionState, so the caller must have fetched the
        /// state at time just before. isDynamic and isStart overwrite the single dynamicPoint or
        /// startPoint; otherwise the point is appended.
        /// </summary>
        private void AddPoint(double time, bool isDynamic = false, bool isStart = false)
        {
            Point point = new Point();
            point.position = this.tempPositionState.position;
            
            if (this.isLocal && this.tempOrientationState != null)
            {
                // Removing the orientation puts the point in the reference object's rotating
                // frame, matching the mesh's inherited orientation.
                point.position = Vector3d.InverseTransformAsDirection(this.tempOrientationState.orientation, point.position);

                if (this.projectToGround)
                {
                    point.position = this.GroundProjectedLocalVector(point.position);
                }
            }

            point.time = time;

            if (isDynamic)
            {
                this.dynamicPoint = point;
            }
            else if (isStart)
            {
                this.startPoint = point;
            }
            else
            {
                this.pointList.Add(point);
            }
        }
        
        /// <summary>
        /// Rescales the vector along its own direction to the radius the reference ellipsoid gives
        /// for it, plus projectionHeight; e.g. a radius of 1000 and a height of 15 give a length of
        /// 1015. With no spheroid body, the vector is returned unchanged.
        /// </summary>
        private Vector3d GroundProjectedLocalVector(Vector3d localVector)
        {
            BaseSpheroidBody reference = this.referenceObject.GetSpheroidBody();

            if (reference == null)
            {
                return localVector;
            }

            double projectedRadius = reference.referenceEllipsoid.CentricVectorToCentricRadius(localVector);

            return localVector.normalized * (projectedRadius + this.projectionHeight);
        }

        /// <summary>
        /// Grows the three parallel arrays when (pointList.Count + 1) × 2 exceeds their length, by
        /// the larger of 500 and twice the shortfall, capped at 20000 slots; they never shrink.
        /// Example: 128 slots and 100 points need 202, a shortfall of 74, so the growth is max(500,
        /// 148) = 500 and the size becomes 628. Contents are not copied, because BuildVertices
        /// rewrites every slot.
        /// </summary>
        private void CheckArraySizes()
        {
            if ((this.pointList.Count + 1) * 2 > this.vertices.Length)
            {
                int bufferSize = Mathf.Max(500, ((this.pointList.Count + 1) * 2 - this.vertices.Length) * 2) + this.vertices.Length;
                
                if (bufferSize > 20000)
                {
                    bufferSize = 20000;
                    Console.Get().Write("[Trail2] Maximum buffer size reached for " + this.id + " : " + bufferSize + ". Reduce number of points or curvature precision/passes or subdivde trail into two trails.", false);
                }

                this.vertices = new Vector3[bufferSize];
                this.colors = new UnityEngine.Color[bufferSize];
                this.alphaColors = new UnityEngine.Color[bufferSize];
            }
        }

        /// <summary>
        /// Writes one vertex pair per segment between consecutive points, stops at the first
        /// segment leaving [startBound, endBound], and splits the segment that spans the dynamic
        /// point so the head sits at the current position. With fading, colours run from
        /// fadeBackColor at startBound to color at the head, then on to fadeFrontColor at endBound.
        /// Color.Lerp clamps its factor to 0..1.
        /// </summary>
        private void BuildVertices(AnimdataPosition animdataPosition)
        {
            // Non-local points are relative to the source's parent body while the mesh lives on
            // the parent, so the body's offset from the parent is added. Local points are already
            // in the mesh's frame.
            Vector3d offset = animdataPosition.GetParentBody().worldPosition - this.parent.worldPosition;
            offset = this.isLocal ? Vector3d.zero : offset;
            float percentage = 1.0f;
            bool foundStart = false;
            double interpolationTime = 0.0;
            Color marginColor = Color.clear;
            int vertexId = 0;

            //abort trail after maximum line count
            for (int i = 0; i < this.pointList.Count - 1; i++)
            {
                if (this.pointList[i].time < this.startBound ||
                    this.pointList[i + 1].time > this.endBound)
                {
                    break;
                }

                // Stopping past 9998 keeps indexes within the 20000-slot cap even when the split
                // adds a second segment in one pass (vertexId 9999 writes slots 19998 and 19999).
                if (vertexId > 9998)
                {
                    Console.Get().Write("[Trail2] Maximum number of segments reached for " + this.id + " : " + vertexId + ". Reduce number of points or curvature precision/passes or subdivde trail into two trails.", false);
                    break;
                }

                if (!foundStart)
                {
                    // At the first point after the head, this segment becomes point A to head and
                    // head to point B, and this happens only once.
                    if (this.pointList[i + 1].time > this.dynamicPoint.time)
                    {
                        this.vertices[vertexId * 2] = (Vector3)(this.pointList[i].position + offset);       //point A
                        this.vertices[vertexId * 2 + 1] = (Vector3)(this.dynamicPoint.position + offset);     //point B
                        // Example: startBound 0, the head at 50 and a point at 25 give 0.5,
                        // halfway between fadeBackColor and color.
                        percentage = (float)((this.pointList[i].time - this.startBound) / (this.dynamicPoint.time - this.startBound));
                        this.colors[vertexId * 2] = this.isFading ? UnityEngine.Color.Lerp(this.fadeBackColor, this.color, percentage) : this.color; //point A
                        this.colors[vertexId * 2 + 1] = this.color;                    //point B
                        vertexId++;
                        this.vertices[vertexId * 2] = (Vector3)(this.dynamicPoint.position + offset);       //point A
                        this.vertices[vertexId * 2 + 1] = (Vector3)(this.pointList[i + 1].position + offset);     //point B
                        this.colors[vertexId * 2] = this.color;                    //point A
                        percentage = (float)((this.endBound - this.pointList[i + 1].time) / (this.endBound - this.dynamicPoint.time));
                        this.colors[vertexId * 2 + 1] = this.isFading ? UnityEngine.Color.Lerp(this.fadeFrontColor, this.color, percentage) : this.color; //point B                        
                        vertexId++;
                        foundStart = true;
                        continue;
                    }
                }

                this.vertices[vertexId * 2] = (Vector3)(this.pointList[i].position + offset);        //point A
                this.vertices[vertexId * 2 + 1] = (Vector3)(this.pointList[i + 1].position + offset);      //point B

                for (int j = 0; j < 2; j++)
                {
                    // Each vertex fades toward the front colour if it lies after the head, and
                    // toward the back colour otherwise.
                    if (this.pointList[i + j].time > this.dynamicPoint.time)
                    {
                        interpolationTime = this.endBound;
                        marginColor = this.fadeFrontColor;
                    }
                    else
                    {
                        interpolationTime = this.startBound;
                        marginColor = this.fadeBackColor;
                    }

                    percentage = (float)((this.pointList[i + j].time - interpolationTime) / (this.dynamicPoint.time - interpolationTime));
                    this.colors[vertexId * 2 + j] = this.isFading ? UnityEngine.Color.Lerp(marginColor, this.color, percentage) : this.color;
                }
                
                vertexId++;
            }

            if (!foundStart &&
                vertexId > 0)
            {
                // Here the head came after every drawn point. Without the split, each loop pass
                // added exactly one segment, so pointList[vertexId] is the end of the last drawn
                // segment, and a final segment joins it to the head.
                if (this.pointList[vertexId].time >= this.startBound &&
                    this.dynamicPoint.time <= this.endBound)
                {
                    this.vertices[vertexId * 2] = (Vector3)(this.pointList[vertexId].position + offset);       //point A
                    this.vertices[vertexId * 2 + 1] = (Vector3)(this.dynamicPoint.position + offset);     //point B
                    percentage = (float)((this.pointList[vertexId].time - this.startBound) / (this.dynamicPoint.time - this.startBound));
                    this.colors[vertexId * 2] = this.isFading ? UnityEngine.Color.Lerp(this.fadeBackColor, this.color, percentage) : this.color; //point A
                    this.colors[vertexId * 2 + 1] = this.color;                    //point B
                    vertexId++;
                    foundStart = true;
                }
            }
            
            // With no list segment, a line from the start point to the head is drawn if the head
            // is inside the window; otherwise the trail is hidden.
            if (vertexId == 0)
            {
                if (this.dynamicPoint.time >= this.startBound &&
                    this.dynamicPoint.time <= this.endBound)
                {
                    this.vertices[vertexId * 2] = (Vector3)(this.startPoint.position + offset);       //point A
                    this.vertices[vertexId * 2 + 1] = (Vector3)(this.dynamicPoint.position + offset); //point B
                    this.colors[vertexId * 2] = this.isFading ? this.fadeBackColor : this.color;      //point A
                    this.colors[vertexId * 2 + 1] = this.color;                //point B
                    vertexId++;
                }
                else
                {
                    this.needRender = false;
                }
            }

            // Unused slots get zero vertices and a clear colour, so output from earlier frames
            // does not show.
            for (int i = vertexId * 2; i < this.vertices.Length; i++)
            {
                this.vertices[i] = UnityEngine.Vector3.zero;
                this.colors[i] = Color.clear;
            }
        }

        /// <summary>
        /// Runs per camera after Update: it decides visibility, then recomputes alphaColors for
        /// this camera and pushes them with the vertices to the mesh. The mesh's enabled flag is
        /// set on every call, so Hide or Show may be overridden by the next call.
        /// </summary>
        public override void PostCameraUpdate(Camera.Camera explorerCamera)
        {
            bool show = explorerCamera.settings.doShowTrails;

            if (!this.parent.animationIsActive)
            {
                show = false;
            }

            if (this.parent.isSuppressed[explorerCamera])
            {
                show = false;
            }

            if (!this.doRender ||
                !this.needRender ||
                !show)
            {
                this.lineMesh.enabled = false;
                return;
            }
            else
            {
                this.lineMesh.enabled = true;
            }

            //necessary to calculate alpha per explorerCamera
            Camera.Camera shadowCamera = explorerCamera.isUsingStereoscopic && !explorerCamera.isLeftEye ? explorerCamera.stereoPartner : explorerCamera;

            // The non-left eye of a stereo pair bases its fade on its left-eye partner.
            this.UpdateAlphaVisibility(shadowCamera);
            this.RenderTrail(explorerCamera);
            this.lineMesh.PostCameraUpdate(explorerCamera);
        }

        /// <summary>
        /// A distance times the tangent of half the field of view gives half the view's height at
        /// that distance, so the threshold follows apparent size. When the camera looks at the
        /// parent's parent, that object's distance is used instead.
        /// </summary>
        private void UpdateAlphaVisibility(Camera.Camera explorerCamera)
        {
            float alpha = this.fadeDistanceAlpha[explorerCamera];
            float deltatime = DeltaTimeManager.dt;
            double distanceInPixels = this.parent.distanceToCamera[explorerCamera] * Mathf.Tan(explorerCamera.fieldOfView / 2.0f * Mathf.Deg2Rad);
            double targetDistanceInPixels = (explorerCamera.position - this.parent.parent.worldPosition).magnitude * Mathf.Tan(explorerCamera.fieldOfView / 2.0f * Mathf.Deg2Rad);
            double distance = distanceInPixels;

            if (explorerCamera.lookTarget == this.parent.parent)
            {
                distance = targetDistanceInPixels;
            }

            // A near-zero distance hides the trail at once. Otherwise alpha eases toward 1 beyond
            // fadeDistance and toward 0 inside it, e.g. from 0 with speed 2 and a 0.016 s frame to
            // 0.032.
            if (distance <= 0.001f)
            {
                alpha = 0.0f;
            }
            else if (distance >= this.fadeDistance)
            {
                alpha = Mathf.Lerp(alpha, 1.0f, this.fadeDistanceSpeed * deltatime);
            }
            else
            {
                alpha = Mathf.Lerp(alpha, 0.0f, this.fadeDistanceSpeed * deltatime);
            }

            // Stored before the highlight boost, so the boost does not compound across frames.
            this.fadeDistanceAlpha[explorerCamera] = alpha;

            if (this.parent.isHighlighted[explorerCamera] ||
                SelectionManager.Get().selected == this.parent)
            {
                // The boost may push alpha above 1; each vertex alpha is capped at 1 below.
                alpha *= 1.5f;
            }

            UnityEngine.Color tempColor = UnityEngine.Color.clear;

            // The camera's alpha goes into a copy of the colours, so it does not build up when
            // several cameras render in a frame or a frame renders without an Update.
            for (int i = 0; i < this.colors.Length; i++)
            {
                tempColor = this.colors[i];
                tempColor.a = Mathf.Min(tempColor.a * alpha, 1.0f);
                this.alphaColors[i] = tempColor;
            }
        }

        /// <summary>
        /// Passes the vertices with this camera's alphaColors; thickness is applied on each pass,
        /// so Thickness changes need no resample.
        /// </summary>
        private void RenderTrail(Camera.Camera explorerCamera)
        {
            if (this.colors == null ||
                this.vertices == null)
            {
                return;
            }

            this.lineMesh.SetVertices(ref this.vertices, ref this.alphaColors);
            this.lineMesh.width = this.thickness;
        }

        public override void Hide()
        {
            this.lineMesh.enabled = false;

            base.Hide();
        }

        public override void Show()
        {
            this.lineMesh.enabled = true;

            base.Show();
        }

        /// <summary>
        /// The releases run only when disposed is unset; base.Dispose is called either way.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.lineMesh.Dispose();

                this.vertices = null;
                this.colors = null;
                this.alphaColors = null;
                
                this.pointList.Clear();
                this.pointList = null;

                this.fadeDistanceAlpha = null;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region private structs

        /// <summary>
        /// time is the sampled animation time. position is relative to the source's parent body, or
        /// in local mode lies in the reference object's frame.
        /// </summary>
        private struct Point
        {
            public Vector3d position;
            public double time;
        }

        #endregion

        #region private members

        private Color color = Color.white;

        private Color fadeBackColor = Color.clear;

        private Color fadeFrontColor = Color.clear;

        private bool isFading = true;

        /// <summary>
        /// Alpha per camera, eased between 0 and 1 by UpdateAlphaVisibility before highlighting.
        /// </summary>
        private Camera.DependentState<float> fadeDistanceAlpha;

        private double fadeDistance = 85.0;

        private float fadeDistanceSpeed = 2.0f;

        private bool isRelative = true;

        private bool drawBefore = true;

        private bool drawAfter = false;

        /// <summary>
        /// In absolute mode, the first time to draw. In relative mode, the duration before now,
        /// zeroed by UpdateStartAndEnd when drawBefore is off.
        /// </summary>
        private double startTime;

        /// <summary>
        /// In absolute mode, the last time to draw. In relative mode, the duration after now,
        /// zeroed by UpdateStartAndEnd when drawAfter is off.
        /// </summary>
        private double endTime;

        /// <summary>
        /// The time window actually drawn this frame, set by UpdateStartAndEnd and clipped to
        /// coverage.
        /// </summary>
        private double startBound;

        private double endBound;
        
        /// <summary>
        /// Coverage of the source Update picked, cached for UpdateStartAndEnd.
        /// </summary>
        private double coverageStart;
        
        private double coverageEnd;

        private float thickness = 0.75f;

        private int numOfPoints = 64;

        /// <summary>
        /// Base samples due this frame; fewer than numOfPoints while an absolute trail is only
        /// partly drawn.
        /// </summary>
        private int numOfPointsAvailable = 64;

        private LineMesh lineMesh;

        /// <summary>
        /// Cleared by Update when nothing valid was built, and by BuildVertices when the head lies
        /// outside the window; read by PostCameraUpdate.
        /// </summary>
        private bool needRender = true;

        /// <summary>
        /// Time between base samples; curvature points fall between them.
        /// </summary>
        private double step;

        private Vector3[] vertices;

        /// <summary>
        /// Colours before camera alpha; alphaColors holds them after each camera's alpha is
        /// applied.
        /// </summary>
        private Color[] colors;

        private Color[] alphaColors;

        private List<Point> pointList;
        
        /// <summary>
        /// Head of the trail at the current time clamped to the window; never stored in pointList.
        /// </summary>
        private Point dynamicPoint = new Point();

        /// <summary>
        /// Point at startBound, drawn to the head only when no list segment exists.
        /// </summary>
        private Point startPoint = new Point();

        /// <summary>
        /// Index of the last base sample held, or -1 when none; drives incremental extension.
        /// </summary>
        private int tailId = -1;

        private bool isLocal;

        private bool projectToGround;
        
        private float curvaturePrecision = 0.95f;
        
        private int curvaturePrecisionPasses = 10;

        /// <summary>
        /// Object the mesh is attached to in local mode, whose orientation source and spheroid body
        /// the points use.
        /// </summary>
        private SystemObject referenceObject;

        private float projectionHeight = 15.0f;

        /// <summary>
        /// Scratch state shared by every sampling method; overwritten by each fetch and read by
        /// AddPoint.
        /// </summary>
        private AnimdataPosition.State tempPositionState = new AnimdataPosition.State();
        
        private AnimdataOrientation.State tempOrientationState = new AnimdataOrientation.State();

        #endregion
    }
}
