/*
 * Part module that shows a flight window listing the vessel's engine groups and reports changes
 * made there as part events. OnStart scans the vessel once. OnUpdate runs only while this part is
 * controllable, on the active vessel, with staging input unlocked. On its first such pass it
 * registers drawGUI in the post-draw queue, and after that it rescans whenever the current stage
 * changes. drawGUI places the window, and WindowGUI edits each group, sending UpdateEngineGroup
 * when a group changes. The engineGroups list is shared by all of these and replaced on every
 * scan.
 */
using System;
using System.Collections.Generic;
using System.Linq  ;
using KSP;
using UnityEngine;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Random = System.Random;
using Font = UnityEngine.Font;
using Vector3 = UnityEngine.Vector3;
using SyveTo;
using SyveTo.Core;

namespace SyveTo.EngineController{
    public class ModuleCleverEngineController : PartModule {
        [KSPField] public bool debug = false;
        private Rect winPos;
        private float defaultGUIWidth = 10f;
        private float defaultGUIHeight = 10f;
        [KSPField] public float winPosX = 0f;
        [KSPField] public float winPosY = 0f;
        private bool guiInitialized = false;
        private bool initialized = false;
        /// <summary>
        /// Stage number at the last scan; a different Staging.CurrentStage triggers a rescan in
        /// OnUpdate.
        /// </summary>
        private int lastStage;

        private List<CleverEngineGroup> engineGroups;

        public override void OnAwake () {
        }
        public override void OnStart(StartState state) {
            // Scanning before initialized is set matters because drawGUI tests initialized before
            // it reads engineGroups.Count, which would fail on a null list.
            UpdateEngineGroups();
            initialized = true;
            lastStage = Staging.CurrentStage;
        }
        public override void OnUpdate () {
            if (part.isControllable && vessel == FlightGlobals.ActiveVessel && InputLockManager.IsUnlocked(ControlTypes.STAGING)) {
                if (!guiInitialized) {
                    // Registered once, guarded by guiInitialized; the destruction hook removes the
                    // callback when the part goes away.
                    RenderingManager.AddToPostDrawQueue(3, new Callback(drawGUI));
                    part.OnJustAboutToBeDestroyed += CleanUpGUI;
                    guiInitialized = true;
                }
                if (lastStage != Staging.CurrentStage) {
                    UpdateEngineGroups();
                    // Resets the window to its small default height so it is laid out again for
                    // the new list instead of keeping the old size.
                    winPos.height = defaultGUIHeight;
                    lastStage = Staging.CurrentStage;
                }
            }
        }
        public override void OnFixedUpdate () {
        }
        public override void OnSave(ConfigNode node) {
        }
        public override void OnLoad(ConfigNode node) {
        }
        public void CleanUpGUI () {
            // A new delegate over the same instance method compares equal to the one added in
            // OnUpdate, so this removes that registration.
            RenderingManager.RemoveFromPostDrawQueue(3, new Callback(drawGUI));
        }

        /// <summary>
        /// Rebuilds engineGroups from scratch. Each part with one of three engine module types
        /// contributes its module's engineGroup name, and the first module found for a name sets
        /// that group's active flag and throttle.
        /// </summary>
        [KSPEvent]
        public void UpdateEngineGroups () {
            engineGroups = new List<CleverEngineGroup>();
            Logger.Debug(debug, "UpdateEngineGroups()");
            PartModule cleverModule;
            CleverEngineGroup newEngineGroup;
            foreach (Part p in vessel.parts) {
                if (p.Modules.Contains("ModuleCleverLiquidEngine") || p.Modules.Contains("ModuleCleverAtmosphericEngine") || p.Modules.Contains("ModuleCleverRCSModule")) {
                    try {
                        string engineGroupName;
                        // Always replaced by one of the branches below, since they test the same
                        // three names as the outer check.
                        cleverModule = new PartModule();

                        // Tested in this order, so a part carrying several of these modules is
                        // read through the liquid engine module first, then the atmospheric one,
                        // then RCS.
                        if (p.Modules.Contains("ModuleCleverLiquidEngine")) {
                            cleverModule = p.Modules["ModuleCleverLiquidEngine"];
                            Logger.Debug(debug, "Found", "ModuleCleverLiquidEngine");
                        } else if (p.Modules.Contains("ModuleCleverAtmosphericEngine")) {
                            cleverModule = p.Modules["ModuleCleverAtmosphericEngine"];
                            Logger.Debug(debug, "Found", "ModuleCleverAtmosphericEngine");
                        } else if (p.Modules.Contains("ModuleCleverRCSModule")) {
                            cleverModule = p.Modules["ModuleCleverRCSModule"];
                            Logger.Debug(debug, "Found", "ModuleCleverRCSModule");
                        }

                        // Fields are read by name, and the casts require a string, a bool and a
                        // float; a mismatch throws and is handled by the catch below.
                        engineGroupName = (string)ModuleUtils.GetFieldValue (cleverModule, "engineGroup");
                        // Names stay unique. For example, if two engines are in group "A", one
                        // active and one not, the group takes whichever was scanned first.
                        if (engineGroups.FirstOrDefault(x => x.name == engineGroupName) == null) {
                            newEngineGroup = new CleverEngineGroup();

                            newEngineGroup.name = (string)ModuleUtils.GetFieldValue (cleverModule, "engineGroup");
                            newEngineGroup.active = (bool)ModuleUtils.GetFieldValue (cleverModule, "engineActive");
                            newEngineGroup.throttle = (float)ModuleUtils.GetFieldValue (cleverModule, "engineThrottle");

                            engineGroups.Add(newEngineGroup);
                            Logger.Debug(debug, "NewEngineGroup", engineGroupName);
                        }
                    } catch (Exception e){
                        Logger.Error(e.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Draws a toggle and a 0 to 100 slider for each group. Both branches below send the same
        /// event carrying the group object, so switching off and switching on are reported the same
        /// way.
        /// </summary>
        private void WindowGUI(int windowID) {
            GUILayout.BeginVertical();
            foreach (CleverEngineGroup g in engineGroups) {
                g.active = GUILayout.Toggle(g.active, g.name);
                g.throttle = GUILayout.HorizontalSlider(g.throttle, 0, 100);
                // A new group starts with lastActive false and lastThrottle 0. So on the first
                // pass, a group that is active or has throttle 50 sends one event, and after that
                // only real changes do.
                if (g.lastActive != g.active || g.throttle != g.lastThrottle) {
                    if (g.active) {
                        BaseEventData data = new BaseEventData(BaseEventData.Sender.USER);
                        data.Set<CleverEngineGroup>("engineGroup", g);
                        part.SendEvent("UpdateEngineGroup", data);
                    } else {
                        BaseEventData data = new BaseEventData(BaseEventData.Sender.USER);
                        data.Set<CleverEngineGroup> ("engineGroup", g);
                        part.SendEvent("UpdateEngineGroup", data);
                    }
                }
                // Updated on every pass, so each change is sent once.
                g.lastActive = g.active;
                g.lastThrottle = g.throttle;
            }
            GUILayout.EndVertical();
            GUI.DragWindow();
        }
        private void drawGUI() {
            // Uses the same conditions as OnUpdate, plus a finished scan and at least one group.
            if (part.isControllable && vessel == FlightGlobals.ActiveVessel && initialized && engineGroups.Count > 0 && InputLockManager.IsUnlocked(ControlTypes.STAGING)) {
                // winPos at (0,0) means the window has not been placed yet. It then takes the
                // saved winPosX/winPosY, or the screen centre when those are also zero; otherwise
                // the current position is copied back into those fields.
                if (winPos.x == 0 && winPos.y == 0) {
                    if (winPosX == 0 && winPosY == 0) {
                        // Integer division, e.g. a 1920x1080 screen gives (960, 540).
                        winPosX = Screen.width / 2;
                        winPosY = Screen.height / 2;
                        winPos = new Rect(winPosX, winPosY, defaultGUIWidth, defaultGUIHeight);
                    } else {
                        winPos = new Rect(winPosX, winPosY, defaultGUIWidth, defaultGUIHeight);
                    }
                } else {
                    winPosX = winPos.x;
                    winPosY = winPos.y;
                }
                GUI.skin = HighLogic.Skin;
                // Storing the returned rect is what keeps a dragged window where the user moved
                // it.
                winPos = GUILayout.Window(123, winPos, WindowGUI, "Engine Control", GUILayout.MinWidth(150));
            }
        }
    }
}
