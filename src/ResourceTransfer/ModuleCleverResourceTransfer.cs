/*
 * Lets the active vessel beam a named resource to other vessels that carry this same module set up
 * for the same resource, either to one chosen target (focused mode) or to every listed vessel in
 * range (area mode). FixedUpdate drives everything: about once a second it rebuilds the candidate
 * list and refreshes cached target data, and in a separate one-second cadence it runs
 * TransferResource or TransferAreaResource. The window drawn by drawGUI and WindowGUI only flips
 * the flags and target fields that FixedUpdate reads. GetTransferAmount scales what the target
 * receives by distance, while the source always pays the full transferFlow.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using SyveTo.Core;

namespace SyveTo.ResourceTransfer
{
    public class ModuleCleverResourceTransfer : PartModule
    {
        //Debugging
        [KSPField]
        public Boolean debug = false;

        //Config
        [KSPField]
        public Boolean transferEnabled = false;
        /// <summary>
        /// A vessel is listed as a target only when one of its parts carries this module with an
        /// equal resourceName, compared by string in UpdateVesselsList.
        /// </summary>
        [KSPField]
        public String resourceName = "default";
        /// <summary>
        /// Chooses which branch of FixedUpdate and WindowGUI runs: area mode feeds every listed
        /// vessel within transferRange, while focused mode feeds only currentTarget and draws a
        /// beam to it.
        /// </summary>
        [KSPField]
        public Boolean areaTransfer = false;
        /// <summary>
        /// When true, packed vessels are loaded with Load() before their resources are read or
        /// changed, in list building, target refresh and both transfer paths.
        /// </summary>
        [KSPField]
        public Boolean longRangeTransfer = false;
        /// <summary>
        /// Obstruction is only tested when the target is within visualRange (2500 m); farther
        /// targets are never treated as obstructed.
        /// </summary>
        [KSPField]
        public Boolean useLineOfSight = false;
        /// <summary>
        /// Vessels are listed out to twice this distance, but resource moves only within it; it is
        /// also the divisor that turns distance into the efficency ratio in GetTransferAmount.
        /// </summary>
        [KSPField]
        public float transferRange = 0f;
        /// <summary>
        /// Amount requested from the source on each transfer tick, which runs about once a second,
        /// so the window shows it as a per-second rate.
        /// </summary>
        [KSPField]
        public float transferFlow = 0f;
        /// <summary>
        /// Percentage of transferFlow the target receives at worst; GetTransferAmount never returns
        /// less than this share.
        /// </summary>
        [KSPField]
        public float transferMinEfficency = 0f;
        /// <summary>
        /// Percentage of transferFlow the target would receive at zero distance, before the
        /// distance falloff is subtracted.
        /// </summary>
        [KSPField]
        public float transferMaxEfficency = 0f;
        /// <summary>
        /// Together with winPosY, both zero means the window is centred on first draw; drawGUI
        /// copies the dragged window position back here.
        /// </summary>
        [KSPField]
        public float winPosX = 0f;
        [KSPField]
        public float winPosY = 0f;

        //Local Vars
        private const float visualRange = 2500f;
        /// <summary>
        /// Reset onto winPos every FixedUpdate; GUILayout.Window then grows the window to fit its
        /// content, so it can shrink again when content goes away.
        /// </summary>
        private float defaultGUIWidth = 225f;
        /// <summary>
        /// Kept small so the layout pass, not this value, sets the real height.
        /// </summary>
        private float defaultGUIHeight = 10f;
        /// <summary>
        /// Only ever set to true, so the FixedUpdate registration of drawGUI and of the
        /// part-destroy hook happens once per module instance.
        /// </summary>
        private Boolean guiInitialized = false;
        /// <summary>
        /// True while the focused window shows candidate buttons; it also makes FixedUpdate rebuild
        /// availableTargets once a second.
        /// </summary>
        private Boolean selectTarget = false;
        /// <summary>
        /// Focused-mode transfer flag, set by Begin Transfer and cleared by Stop, Change, Clear,
        /// Close, an obstruction or a transfer tick that returns false.
        /// </summary>
        private Boolean txResource = false;
        /// <summary>
        /// Area-mode counterpart of txResource; cleared by Stop, Close or a source draw that yields
        /// nothing.
        /// </summary>
        [KSPField]
        public Boolean areaTxResource = false;
        /// <summary>
        /// An x and y of zero tells drawGUI the window has not been placed yet.
        /// </summary>
        private Rect winPos;
        /// <summary>
        /// Replaced in OnStart by a LineRenderer added to the part's GameObject, which is the one
        /// FixedUpdate configures.
        /// </summary>
        private LineRenderer lr = new LineRenderer();
        /// <summary>
        /// Each component is passed unchanged as the r, g and b of the beam colour at this part's
        /// end.
        /// </summary>
        [KSPField]
        public Vector3 transferBeamSourceColor = new Vector3(255, 0, 0);
        /// <summary>
        /// Each component is passed unchanged as the r, g and b of the beam colour at the target's
        /// end.
        /// </summary>
        [KSPField]
        public Vector3 transferBeamTargetColor = new Vector3(0, 255, 0);
        /// <summary>
        /// Shader name given to Shader.Find once, the first time the beam is drawn without a
        /// material.
        /// </summary>
        [KSPField]
        public String transferBeamMaterial = "Particles/Additive";
        /// <summary>
        /// Part-local offset turned into world space with TransformDirection; other modules' values
        /// are read by reflection to place the far end of the beam.
        /// </summary>
        [KSPField]
        public Vector3 transferBeamOffset = new Vector3(0, 0, 0);
        /// <summary>
        /// Beam width at this part's end; the target end uses transferBeamTargetWidth.
        /// </summary>
        [KSPField]
        public float transferBeamSourceWidth = 0.1f;
        [KSPField]
        public float transferBeamTargetWidth = 0.1f;

        /// <summary>
        /// Vessel-wide total, refreshed each FixedUpdate while this vessel is active and
        /// controllable with staging unlocked, and shown in the window.
        /// </summary>
        public double resourceAvailable = 0.0;
        /// <summary>
        /// Vessel-wide capacity for resourceName, refreshed alongside resourceAvailable.
        /// </summary>
        public double resourceCapacity = 0.0;

        /// <summary>
        /// Set together with currentCleverTarget and currentTargetPart when a target button is
        /// clicked.
        /// </summary>
        private Vessel currentTarget;
        /// <summary>
        /// Supplies the target part's beam offset for the far end of the line.
        /// </summary>
        private CleverResourceTransferVessel currentCleverTarget;
        /// <summary>
        /// Used for the line-of-sight test and as the beam's far anchor.
        /// </summary>
        private Part currentTargetPart;
        /// <summary>
        /// WindowGUI assigns this value, and so does each transfer tick before its line-of-sight
        /// check and TransferResource read it, even while the window is not drawn.
        /// </summary>
        private float currentTargetDistance;
        /// <summary>
        /// Cached once a second by UpdateTargetData for display only; transfers read live values.
        /// </summary>
        private double currentTargetAvailableResource;
        /// <summary>
        /// Cached capacity of the target, display only.
        /// </summary>
        private double currentTargetResourceCapacity;
        /// <summary>
        /// Drives only the window's obstruction warning; the transfer tick does its own
        /// line-of-sight test.
        /// </summary>
        private Boolean currentTargetObstructed;
        /// <summary>
        /// Time.time of the last transfer tick, seeded in OnStart.
        /// </summary>
        private float lastTransfer;
        /// <summary>
        /// Time.time of the last list and target refresh, seeded in OnStart.
        /// </summary>
        private float lastVesselsUpdate;
        /// <summary>
        /// Scratch field rewritten on every GetTransferAmount call; it is distance divided by
        /// transferRange.
        /// </summary>
        private float distanceEfficency;
        /// <summary>
        /// Scratch: transferFlow times transferMaxEfficency over 100.
        /// </summary>
        private float maxTransferedResource;
        /// <summary>
        /// Scratch: transferFlow times transferMinEfficency over 100.
        /// </summary>
        private float minTransferedResource;
        /// <summary>
        /// Scratch: the maximum minus the maximum times the distance ratio, before the minimum
        /// floor.
        /// </summary>
        private float expectedTransferedResource;
        /// <summary>
        /// Rebuilt from scratch by UpdateVesselsList; each entry holds a distance and resource
        /// snapshot from that rebuild.
        /// </summary>
        private List<CleverResourceTransferVessel> availableTargets;

        // Standard KSP Events

        void Update()
        {
        }

        /// <summary>
        /// Runs every physics step; the once-a-second gates below keep list rebuilding and resource
        /// moves rare.
        /// </summary>
        void FixedUpdate()
        {
            // Nothing runs until the module is attached to a part on a vessel.
            if (vessel != null && part != null)
            {
                //Update Vessel List
                if (transferEnabled && Time.time - lastVesselsUpdate > 1f)
                {
                    // Candidates are only searched while the user is picking a target or in area
                    // mode, which feeds the whole list.
                    if (selectTarget || areaTransfer)
                    {
                        UpdateVesselsList();
                    }
                    // Refreshes the cached target amounts and the obstruction flag the window
                    // displays.
                    if (currentTarget != null)
                    {
                        UpdateTargetData();
                    }
                    lastVesselsUpdate = Time.time;
                }

                //GUI Fixpoint scaling
                if (!areaTransfer)
                {
                    // GUI registration and local resource refresh happen only for the active,
                    // controllable vessel with staging input unlocked.
                    if (part.isControllable == true && vessel == FlightGlobals.ActiveVessel && InputLockManager.IsUnlocked(ControlTypes.STAGING))
                    {
                        // Covers a module whose transferEnabled was already true without the
                        // toggle event being used.
                        if (transferEnabled && !guiInitialized)
                        {
                            // Initiate the GUI; ToggleResourceTransfer may have queued it already
                            RenderingManager.RemoveFromPostDrawQueue(3, new Callback(drawGUI));
                            RenderingManager.AddToPostDrawQueue(3, new Callback(drawGUI));
                            // Removes the draw callback when the part is about to be destroyed.
                            part.OnJustAboutToBeDestroyed += new Callback(CleanUpGUI);
                            guiInitialized = true;
                        }

                        //Local Resource Update
                        UpdateAvailableResource(); //This has a performance hit as there is no on change event

                        //Update GUI harder
                        winPos.height = defaultGUIHeight;
                        // Forcing the default size each step lets GUILayout.Window resize the
                        // window to its current content.
                        winPos.width = defaultGUIWidth;
                    }

                    //Transfer
                    if (transferEnabled && txResource)
                    {
                        // Reduce frequency of the transfer event
                        if (Time.time - lastTransfer > 1f)
                        {
                            // Refreshes the distance that both the obstruction test and
                            // TransferResource read, so transfers do not rely on the window having
                            // been drawn.
                            currentTargetDistance = GetVesselDistance(vessel, currentTarget);
                            // An obstructed target within visual range ends the transfer instead
                            // of moving resource.
                            if(currentTargetDistance <= visualRange && useLineOfSight && LosUtils.Obstructed(part.gameObject, currentTargetPart.gameObject))
                            {
                                txResource = false;
                            }
                            else 
                            {
                                // Any false result, including target full or source short, stops
                                // further ticks until Begin Transfer is pressed again.
                                if (!TransferResource(vessel, currentTarget)) txResource = false;
                            }
                            
                            // Stamped whether or not anything moved, so the next attempt waits
                            // another second.
                            lastTransfer = Time.time;
                        }
                        // The material is created once and reused on later steps.
                        if (lr.material == null) lr.material = new Material(Shader.Find(transferBeamMaterial));
                        var c1 = new Color(transferBeamSourceColor.x, transferBeamSourceColor.y, transferBeamSourceColor.z);
                        var c2 = new Color(transferBeamTargetColor.x, transferBeamTargetColor.y, transferBeamTargetColor.z);
                        lr.SetColors(c1, c2);
                        lr.SetWidth(transferBeamSourceWidth, transferBeamTargetWidth);
                        lr.SetVertexCount(2);
                        // Start of the beam is this part's position plus its own offset turned
                        // into world space.
                        lr.SetPosition(0, part.transform.position + part.transform.TransformDirection(transferBeamOffset));
                        // End of the beam is the target part's position plus the offset read from
                        // that part's module.
                        lr.SetPosition(1, currentTargetPart.transform.position + currentTargetPart.transform.TransformDirection(currentCleverTarget.transferBeamOffset));
                        lr.enabled = true;
                    }
                    else
                    {
                        // The beam is hidden whenever focused transfer is off; area mode never
                        // draws it.
                        lr.enabled = false;
                    }
                }
                else
                {
                    //GUI Fixpoint scaling
                    if (part.isControllable == true && vessel == FlightGlobals.ActiveVessel && InputLockManager.IsUnlocked(ControlTypes.STAGING))
                    {
                        // Same one-time registration as focused mode.
                        if (transferEnabled && !guiInitialized)
                        {
                            // Initiate the GUI; ToggleResourceTransfer may have queued it already
                            RenderingManager.RemoveFromPostDrawQueue(3, new Callback(drawGUI));
                            RenderingManager.AddToPostDrawQueue(3, new Callback(drawGUI));
                            part.OnJustAboutToBeDestroyed += new Callback(CleanUpGUI);
                            guiInitialized = true;
                        }

                        //Local Resource Update
                        UpdateAvailableResource(); //This has a performance hit as there is no on change event

                        //Update GUI harder
                        winPos.height = defaultGUIHeight;
                        winPos.width = defaultGUIWidth;
                    }

                    //Transfer
                    if (transferEnabled && areaTxResource)
                    {
                        // Reduce frequency of the transfer event
                        if (Time.time - lastTransfer > 1f)
                        {
                            // Area mode keeps running until areaTxResource is cleared; no single
                            // tick result stops it.
                            TransferAreaResource(vessel);
                            lastTransfer = Time.time;
                        }
                    }
                }   
            }
        }

        public override void OnAwake()
        {
        }

        public override void OnStart(StartState state)
        {

            // Must exist before FixedUpdate or WindowGUI iterate it.
            availableTargets = new List<CleverResourceTransferVessel>();
            Logger.Debug(debug, "ModuleCleverResourceTransfer", "OnStart");
            // Without this seed, lastTransfer of zero would let the first tick fire at once.
            lastTransfer = Time.time; //Set the last run to now to avoid a instant run at script start
            lastVesselsUpdate = Time.time; //Set the last run to now to avoid a instant run at script start
            // Gives the module a LineRenderer component attached to the part, replacing the
            // field's initial value.
            lr = gameObject.AddComponent<LineRenderer>();
            lr.enabled = false;
        }

        public override void OnUpdate()
        {
        }

        public override void OnFixedUpdate()
        {
        }

        public override void OnSave(ConfigNode node)
        {
        }

        public override void OnLoad(ConfigNode node)
        {
        }

        // Extra Events

        public void CleanUpGUI()
        {
            // Remove the GUI from the post draw queue
            RenderingManager.RemoveFromPostDrawQueue(3, new Callback(drawGUI));
        }

        /// <summary>
        /// Exposed as a button in the part's in-flight menu.
        /// </summary>
        [KSPEvent(guiActive = true, guiName = "Toggle Transfer")]
        public void ToggleResourceTransfer()
        {
            if (transferEnabled == true)
            {
                // drawGUI also checks transferEnabled, so the window disappears even before the
                // callback is removed.
                this.transferEnabled = false;
                RenderingManager.RemoveFromPostDrawQueue(3, new Callback(drawGUI));
                Logger.Debug(debug, "transferEnabled", "false");
            }
            else
            {
                this.transferEnabled = true;
                // Close leaves the window queued, so that registration is dropped first.
                RenderingManager.RemoveFromPostDrawQueue(3, new Callback(drawGUI));
                RenderingManager.AddToPostDrawQueue(3, new Callback(drawGUI));
                Logger.Debug(debug, "transferEnabled", "true");
            }
        }

        public void UpdateAvailableResource()
        {
            // Totals across the whole vessel, not just this part.
            resourceAvailable = ResourceUtils.GetAvailableResource(vessel, resourceName);
            resourceCapacity = ResourceUtils.GetResourceCapacity(vessel, resourceName);
        }

        /// <summary>
        /// Called by GUILayout.Window inside drawGUI; it only changes target and flag fields, and
        /// FixedUpdate acts on them later.
        /// </summary>
        private void WindowGUI(int windowID)
        {
            if (!areaTransfer)
            {
                GUILayout.BeginVertical();
                GUILayout.Label("Transfer Mode: Focused");
                GUILayout.Label("Resource Type: " + resourceName);
                GUILayout.Label("Maximum Range: " + transferRange + " Meters");
                GUILayout.Label("Maximum Flow: " + transferFlow + " / Second");
                GUILayout.Label("Local Available: " + resourceAvailable.ToString("F"));
                GUILayout.Label("Local Capacity: " + resourceCapacity.ToString("F"));

                if (selectTarget)
                {
                    Logger.Debug(debug, "GUI", "selectTarget");
                    GUILayout.Space(10);
                    GUILayout.Label("Targets in Range:");

                    // Counts the drawn buttons so the empty-list label can be shown.
                    int i = 0;
                    Logger.Debug(debug, "Checking Vessels");
                    foreach (var CleverVessel in availableTargets)
                    {
                        // The label shows the live distance, not the snapshot stored in the list
                        // entry.
                        if (GUILayout.Button(CleverVessel.vessel.vesselName + " - " + decimal.Round((decimal)GetVesselDistance(vessel, CleverVessel.vessel)) + " Meters"))
                        {
                            currentTarget = CleverVessel.vessel;
                            currentCleverTarget = CleverVessel;
                            currentTargetPart = CleverVessel.part;
                            // Picking a target ends selection, so FixedUpdate stops rebuilding the
                            // list.
                            selectTarget = false;
                        }
                        i++;
                    }
                    if (!(i > 0))
                    {
                        GUILayout.Label("No targets available");
                    }
                    GUILayout.Space(10);
                    if (GUILayout.Button("Cancel")) selectTarget = false;
                }
                else if (!selectTarget && currentTarget != null)
                {
                    Logger.Debug(debug, "GUI", "manageTransfer");
                    GUILayout.Space(10);
                    // Transfer ticks refresh currentTargetDistance too.
                    currentTargetDistance = GetVesselDistance(vessel, currentTarget);
                    GUILayout.Label("Target: " + currentTarget.vesselName);
                    GUILayout.Label("Target Distance: " + decimal.Round((decimal)currentTargetDistance) + " Meters");
                    GUILayout.Label("Target Available: " + currentTargetAvailableResource.ToString("F"));
                    GUILayout.Label("Target Capacity: " + currentTargetResourceCapacity.ToString("F"));
                    // Beyond transferRange the Begin/Stop buttons are replaced by an out-of-range
                    // notice.
                    if (currentTargetDistance <= transferRange)
                    {
                        GUILayout.Space(10);
                        // Shows what the target would receive per tick at the current distance,
                        // after the minimum floor.
                        GUILayout.Label("Expected Flow: " + GetTransferAmount(vessel, currentTarget).ToString("F") + " / Second");
                        // Uses the flag cached by UpdateTargetData, so the warning can lag up to a
                        // second.
                        if (currentTargetDistance <= visualRange && useLineOfSight && currentTargetObstructed)
                        {
                            GUILayout.Space(10);
                            GUILayout.Label("Warning:");
                            GUILayout.Label("Target Obstructed");
                        }
                        else
                        {
                            if (txResource)
                            {
                                if (GUILayout.Button("Stop Transfer"))
                                {
                                    txResource = false;
                                }
                            }
                            else
                            {
                                if (GUILayout.Button("Begin Transfer"))
                                {
                                    txResource = true;
                                }
                            }
                        }
                    }
                    else
                    {
                       GUILayout.Space(10);
                       GUILayout.Label("Target out of range.");
                    }
                    GUILayout.Space(10);
                }

                if (!selectTarget && currentTarget == null)
                {
                    if (GUILayout.Button("Choose Target")) selectTarget = true;
                }
                else if (!selectTarget && currentTarget != null)
                {
                    if (GUILayout.Button("Change Target"))
                    {
                        // Stops the transfer and returns straight to the candidate list.
                        currentTarget = null;
                        currentCleverTarget = null;
                        selectTarget = true;
                        txResource = false;
                    }
                }
                if (currentTarget != null)
                {
                    if (GUILayout.Button("Clear Target"))
                    {
                        // Unlike Change Target, this returns to the Choose Target button instead
                        // of the list.
                        currentTarget = null;
                        currentCleverTarget = null;
                        txResource = false;
                    }
                }

                if (GUILayout.Button("Close"))
                {
                    // Closing hides the window through the transferEnabled check in drawGUI and
                    // stops any transfer.
                    transferEnabled = false;
                    currentTarget = null;
                    currentCleverTarget = null;
                    txResource = false;
                }
                GUILayout.EndVertical();
                GUI.DragWindow();
            }
            else
            {
                // Area window: the candidate list is always shown and refreshed by FixedUpdate.
                GUILayout.BeginVertical();
                GUILayout.Label("Transfer Mode: Area");
                GUILayout.Label("Resource Type: " + resourceName);
                GUILayout.Label("Maximum Range: " + transferRange + " Meters");
                GUILayout.Label("Maximum Flow: " + transferFlow + " / Second");
                GUILayout.Label("Local Available: " + resourceAvailable.ToString("F"));
                GUILayout.Label("Local Capacity: " + resourceCapacity.ToString("F"));

                GUILayout.Space(10);
                GUILayout.Label("Targets in Range:");

                Logger.Debug(debug, "Checking Vessels");
                foreach (var CleverVessel in availableTargets)
                {
                    // Choosing a vessel here only selects what the window shows; area transfers
                    // still go to every listed vessel in range.
                    if (GUILayout.Button(CleverVessel.vessel.vesselName + " - " + decimal.Round((decimal)GetVesselDistance(vessel, CleverVessel.vessel)) + " Meters"))
                    {
                        currentTarget = CleverVessel.vessel;
                        currentCleverTarget = CleverVessel;
                        currentTargetPart = CleverVessel.part;
                        selectTarget = false;
                    }
                }
                // Uses the list count directly rather than counting buttons.
                if (!(availableTargets.Count > 0))
                {
                    GUILayout.Label("No targets available");
                }

                if (currentTarget != null)
                {
                    GUILayout.Space(10);
                    currentTargetDistance = GetVesselDistance(vessel, currentTarget);
                    GUILayout.Label("Target: " + currentTarget.vesselName);
                    GUILayout.Label("Target Distance: " + decimal.Round((decimal)currentTargetDistance) + " Meters");
                    GUILayout.Label("Target Available: " + currentTargetAvailableResource.ToString("F"));
                    GUILayout.Label("Target Capacity: " + currentTargetResourceCapacity.ToString("F"));
                    // Per-vessel rate for the selected vessel only; other listed vessels get their
                    // own distance-based amounts.
                    GUILayout.Label("Expected Flow: " + GetTransferAmount(vessel, currentTarget).ToString("F") + " / Second");
                }
                GUILayout.Space(10);
                if (areaTxResource)
                {
                    if (GUILayout.Button("Stop Transfer"))
                    {
                        areaTxResource = false;
                    }
                }
                else
                {
                    if (GUILayout.Button("Begin Transfer"))
                    {
                        areaTxResource = true;
                    }
                }
                GUILayout.Space(10);
                if (currentTarget != null)
                {
                    if (GUILayout.Button("Clear Target"))
                    {
                        currentTarget = null;
                        currentCleverTarget = null;
                    }
                }

                if (GUILayout.Button("Close"))
                {
                    // Unlike focused Close, this leaves the selected target in place.
                    transferEnabled = false;
                    areaTxResource = false;
                }
                GUILayout.EndVertical();
                GUI.DragWindow();
            }
        }

        private void drawGUI()
        {
            // Drawn only for the active controllable vessel with transfer enabled.
            if (part.isControllable == true && vessel == FlightGlobals.ActiveVessel && transferEnabled)
            {
                //Default position if never moved
                if (winPos.x == 0 && winPos.y == 0)
                {
                    // Both stored fields zero means no saved position, so the window starts at
                    // screen centre.
                    if (winPosX == 0 && winPosY == 0)
                    {
                        // Screen.width / 2 is integer division; the whole-pixel result becomes a
                        // float.
                        winPosX = Screen.width / 2;
                        winPosY = Screen.height / 2;
                        winPos = new Rect(winPosX, winPosY, defaultGUIWidth, defaultGUIHeight);
                    }
                    else
                    {
                        winPos = new Rect(winPosX, winPosY, defaultGUIWidth, defaultGUIHeight);
                    }
                }
                else
                {
                    // Keeps the stored fields tracking where the user dragged the window.
                    winPosX = winPos.x;
                    winPosY = winPos.y;
                }
                GUI.skin = HighLogic.Skin;
                // Fixed window id 123; the returned Rect carries both dragging and the layout's
                // resize.
                winPos = GUILayout.Window(123, winPos, WindowGUI, resourceName + " Transfer", GUILayout.MinWidth(150));
            }
        }

        private float GetVesselDistance(Vessel source, Vessel target)
        {
            // Straight-line world distance between the two vessels' transforms.
            return Vector3.Distance(source.transform.position, target.transform.position);
        }

        //This populates the CleverVessel object
        private void UpdateVesselsList()
        {
            // The list is rebuilt fully each time, so vessels that left range drop out.
            availableTargets.Clear();

            foreach (var otherVessel in FlightGlobals.Vessels)
            {
                if (otherVessel != vessel)
                {
                    // Listed out to double transferRange, so out-of-range targets still appear and
                    // the window can report them as out of range.
                    if (GetVesselDistance(vessel, otherVessel) <= (transferRange*2))
                    {
                        if (longRangeTransfer) //This is a hack to get long range transfers working
                        {
                            if (otherVessel.packed)
                            {
                                // Only in long-range mode; without loading, a packed vessel's
                                // parts and resources are read in its packed state.
                                otherVessel.Load();
                            }
                        }

                        Logger.Debug(debug, "checkVessel", otherVessel.vesselName);
                        foreach (Part otherPart in otherVessel.parts)
                        {
                            Logger.Debug(debug, "checkVessel.parts", otherPart.name);
                            // Tests for the module by name before reading any of its fields.
                            if (otherPart.Modules.Contains("ModuleCleverResourceTransfer")) //This is a hack to safely get the list of parts without the exception
                            {
                                Logger.Debug(debug, "checkVessel.parts", otherPart.name + " Module Detected");
                                //This is a crude abstraction as part.Modules.GetModule("ModuleCleverResourceTransfer") results in a null and breaks transfered beams
                                if ((string)ModuleUtils.GetFieldValue(otherPart, "ModuleCleverResourceTransfer", "resourceName") == resourceName)
                                {
                                    Logger.Debug(debug, "checkVessel.parts", otherPart.name + " Module Accessed");
                                    var targetVessel = new CleverResourceTransferVessel();
                                    targetVessel.vessel = otherVessel;
                                    targetVessel.part = otherPart;
                                    targetVessel.distance = GetVesselDistance(vessel, otherVessel);
                                    targetVessel.resourceName = resourceName;
                                    targetVessel.availableResource = ResourceUtils.GetAvailableResource(otherVessel, resourceName);
                                    targetVessel.resourceCapacity = ResourceUtils.GetResourceCapacity(otherVessel, resourceName);
                                    targetVessel.transferBeamOffset = (Vector3)ModuleUtils.GetFieldValue(otherPart, "ModuleCleverResourceTransfer", "transferBeamOffset");
                                    availableTargets.Add(targetVessel);
                                    // One entry per vessel: the first matching part wins and the
                                    // scan of that vessel stops.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        //This updates the CleverVessel object for the currentTarget
        private void UpdateTargetData()
        {
            // Refreshed once a second from FixedUpdate while a target exists.
            if (currentTarget != null)
            {
                if (longRangeTransfer) //This is a hack to get long range transfers working
                {
                    if (currentTarget.packed)
                    {
                        currentTarget.Load();
                    }
                }
                currentTargetAvailableResource = ResourceUtils.GetAvailableResource(currentTarget, resourceName);
                currentTargetResourceCapacity = ResourceUtils.GetResourceCapacity(currentTarget, resourceName);
                // Reads currentTargetDistance as last set by the window or a transfer tick.
                if (currentTargetDistance <= visualRange && useLineOfSight && LosUtils.Obstructed(part.gameObject, currentTargetPart.gameObject))
                {
                    currentTargetObstructed = true;
                }
                else 
                {
                    currentTargetObstructed = false;
                }
            }
        }

        /// <summary>
        /// Returns true only when the full distance-scaled amount fits in the target and the source
        /// draw succeeds; every other path returns false, which FixedUpdate treats as stop.
        /// </summary>
        public Boolean TransferResource(Vessel source, Vessel target) {
            // Uses the cached distance set just before the call in FixedUpdate.
            if (currentTargetDistance <= transferRange)
            {
                if (longRangeTransfer) //This is a hack to get long range transfers working
                {
                    if (target.packed)
                    {
                        target.Load();
                    }
                }
                
                // Source and target amounts are read live here, not from cached fields.
                double srcRes = ResourceUtils.GetAvailableResource(source, resourceName);
                double dstRes = ResourceUtils.GetAvailableResource(target, resourceName);
                double dstCap = ResourceUtils.GetResourceCapacity(target, resourceName);
                double gainedRes = GetTransferAmount(source, target);

                // The source must hold at least one whole transferFlow, and the target must not
                // already be full.
                if (srcRes >= transferFlow && dstRes < dstCap)
                {
                    if (dstRes + gainedRes <= dstCap)
                    {
                        // A positive request draws resource from the source container; a result of
                        // zero ends the transfer with nothing delivered.
                        var stopCheck = ResourceUtils.GetSourceResourceContainer(source, resourceName).RequestResource(resourceName, transferFlow);
                        if (stopCheck == 0)
                        {
                            Logger.Debug(debug, "TransferResource", "Stopped");
                            return false;
                        }
                        // A negative request adds resource, so the target gains gainedRes.
                        ResourceUtils.GetTargetResourceContainer(target, resourceName).RequestResource(resourceName, gainedRes * -1);
                        Logger.Debug(debug, "TransferResource", "Spent: " + transferFlow.ToString() + " Gained: " + gainedRes.ToString());
                        Logger.Debug(debug, "TransferResource", "Continue");
                        return true;
                    }
                    else if(dstRes + gainedRes > dstCap)
                    {
                        // The source still pays the full transferFlow even though the target takes
                        // less.
                        var stopCheck = ResourceUtils.GetSourceResourceContainer(source, resourceName).RequestResource(resourceName, transferFlow);
                        if (stopCheck == 0)
                        {
                            Logger.Debug(debug, "TransferResource", "Stopped");
                            return false;
                        }
                        // Tops the target up to capacity: with dstCap 100, dstRes 97 and gainedRes
                        // 6, exactly 3 is added, then the method returns false because the target
                        // is full.
                        ResourceUtils.GetTargetResourceContainer(target, resourceName).RequestResource(resourceName, (dstCap - dstRes) * -1);
                        Logger.Debug(debug, "TransferResource", "Spent: " + transferFlow.ToString() + " Gained: " + gainedRes.ToString());
                        Logger.Debug(debug, "TransferResource", "Stopped");
                        return false;
                    }
                }
                else
                {
                    Logger.Debug(debug, "TransferResource", "Stopped source empty or target full");
                    return false;
                }
            }
            else
            {
                Logger.Debug(debug, "TransferResource", "Stopped Target out of Range");
                return false;
            }
            Logger.Debug(debug, "TransferResource", "Stopped Unknown Event");
            return false;
        }

        public void TransferAreaResource(Vessel source)
        {
            // Whole-vessel amount for this vessel.
            double srcRes = ResourceUtils.GetAvailableResource(source, resourceName);

            if (srcRes > 0)
            {
                int missingResourceVessels = 0;
                // Counts in-range listed vessels that are not full, using the snapshot values from
                // the last list rebuild.
                foreach (CleverResourceTransferVessel targetVessel in availableTargets.Where(x => x.distance <= transferRange))
                {
                    if (targetVessel.availableResource < targetVessel.resourceCapacity) missingResourceVessels++;
                }

                // The source must cover one transferFlow per vessel in need; with 3 such vessels
                // and transferFlow 10, it needs at least 30, otherwise no vessel gets anything
                // this tick.
                if (srcRes >= transferFlow * missingResourceVessels)
                {
                    // Range filter uses the snapshot distance from the list rebuild, not a live
                    // distance.
                    foreach (CleverResourceTransferVessel targetVessel in availableTargets.Where(x => x.distance <= transferRange))
                    {
                        if (longRangeTransfer) //This is a hack to get long range transfers working
                        {
                            if (targetVessel.vessel.packed)
                            {
                                targetVessel.vessel.Load();
                            }
                        }

                        // Each vessel's amount depends on its own live distance.
                        double gainedRes = GetTransferAmount(source, targetVessel.vessel);

                        // Live values here decide whether this vessel is already full.
                        double dstRes = ResourceUtils.GetAvailableResource(targetVessel.vessel, resourceName);
                        double dstCap = ResourceUtils.GetResourceCapacity(targetVessel.vessel, resourceName);
                        if (dstRes < dstCap)
                        {
                            if (dstRes + gainedRes <= dstCap)
                            {
                                var stopCheck = ResourceUtils.GetSourceResourceContainer(source, resourceName).RequestResource(resourceName, transferFlow);
                                if (stopCheck == 0)
                                {
                                    Logger.Debug(debug, "TransferResource", "Stopped");
                                    // Clearing the flag stops later ticks, but the loop still goes
                                    // on to the remaining vessels this tick.
                                    areaTxResource = false;
                                }
                                else 
                                {
                                    ResourceUtils.GetTargetResourceContainer(targetVessel.vessel, resourceName).RequestResource(resourceName, gainedRes * -1);
                                    Logger.Debug(debug, "TransferResource", "Spent: " + transferFlow.ToString() + " Gained: " + gainedRes.ToString());
                                    Logger.Debug(debug, "TransferResource", "Continue");
                                }
                            }
                            else if (dstRes + gainedRes > dstCap)
                            {
                                var stopCheck = ResourceUtils.GetSourceResourceContainer(source, resourceName).RequestResource(resourceName, transferFlow);
                                if (stopCheck == 0)
                                {
                                    Logger.Debug(debug, "TransferResource", "Stopped");
                                    areaTxResource = false;
                                }
                                else 
                                {
                                    // Fills the vessel exactly to capacity while the source still
                                    // pays the full transferFlow.
                                    ResourceUtils.GetTargetResourceContainer(targetVessel.vessel, resourceName).RequestResource(resourceName, (dstCap - dstRes) * -1);
                                    Logger.Debug(debug, "TransferResource", "Spent: " + transferFlow.ToString() + " Gained: " + gainedRes.ToString());
                                    Logger.Debug(debug, "TransferResource", "Stopped");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear falloff with distance, floored at the minimum: with transferFlow 10, max 80, min
        /// 20 and range 1000, a target at 250 m gets 8 - 8*0.25 = 6, while at 900 m it would get
        /// 0.8 and is raised to 2.
        /// </summary>
        public float GetTransferAmount(Vessel source, Vessel target)
        {
            float transferedResource = 0f;
            // The ratio is 0 at the source and 1 at transferRange.
            distanceEfficency = GetVesselDistance(source, target) / transferRange;
            maxTransferedResource = transferFlow * transferMaxEfficency / 100;
            minTransferedResource = transferFlow * transferMinEfficency / 100;
            expectedTransferedResource = maxTransferedResource - (maxTransferedResource * distanceEfficency);

            // The minimum share is the floor for distant targets.
            if(expectedTransferedResource > minTransferedResource)
            {
                transferedResource = expectedTransferedResource;
            }
            else
            {
                transferedResource = minTransferedResource;
            }
            Logger.Debug(debug, "GetTransferAmount", "distanceEfficency: " + distanceEfficency + " maxTransferedResource: " + maxTransferedResource + " minTransferedResource: " + minTransferedResource + " expectedTransferedResource: " + expectedTransferedResource + " result: " + transferedResource);
            return transferedResource;
        }

        /// <summary>
        /// A part event with default attributes; its body only logs the cached target distance.
        /// </summary>
        [KSPEvent]
        public void RemoteEvent(BaseEventData data)
        {
            Logger.Debug(debug, "RemoteEvent Recieved from " + currentTargetDistance + " Meters");
        }
    }
}
