/*
 * Hides and restores a fixed set of GUI objects through CanvasElementActivationManager, with
 * allowUnmanaged set so objects outside its containers are just toggled. Only the objects this
 * class hides are recorded, so objects that were already inactive stay inactive when the GUI is
 * shown again.
 */
using System.Collections.Generic;
using UnityEngine;

public class InGameGUIToggler : MonoBehaviour
{
    public GameObject[] GameObjectsToToggle;
    public CanvasElementActivationManager CanvasElementActivationManager;

    private bool inGameGUIIsVisible = true;
    private List<GameObject> objectsTemporarilyDisabled = new List<GameObject>();

    public void SetInGameGUIVisibility(bool visible)
    {
        // Repeating the current state does nothing, so the list is never filled twice.
        if (visible != this.inGameGUIIsVisible)
        {
            this.inGameGUIIsVisible = visible;

            if (visible)
            {
                // Re-enable the objects that we deactivated earlier.
                for (int i = 0; i < this.objectsTemporarilyDisabled.Count; i++) {
                    // Restores each recorded object, putting it back in its original position
                    // among its siblings if it is managed.
                    this.CanvasElementActivationManager.SetCanvasElementActivation(this.objectsTemporarilyDisabled[i], isActive: true, allowUnmanaged: true);
                }
                // Emptied so the next hide starts a fresh record.
                this.objectsTemporarilyDisabled.Clear();
            }
            else
            {
                // Deactivate all the objects of interest, keeping track of just the ones that we deactivate.
                for (int i = 0; i < this.GameObjectsToToggle.Length; i++)
                {
                    GameObject go = this.GameObjectsToToggle[i];
                    // Example: three objects, one of them already inactive. Two are hidden and
                    // recorded, and only those two come back.
                    if (go.activeSelf)
                    {
                        this.CanvasElementActivationManager.SetCanvasElementActivation(go, isActive: false, allowUnmanaged: true);
                        this.objectsTemporarilyDisabled.Add(go);
                    }
                }
            }
        }
    }
}
