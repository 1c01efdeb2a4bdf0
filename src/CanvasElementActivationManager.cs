using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps each container's original child order and moves inactive children into a holding object,
/// so reactivated children go back in their original slot.
/// </summary>
public class CanvasElementActivationManager : MonoBehaviour
{
    public GameObject[] ContainersToManage;

    private bool isInitialised;
    private Dictionary<GameObject, GameObject[]> mapContainersToOrderedChildren;
    private Dictionary<GameObject, GameObject> mapContainersToHoldingAreas;

    /// <summary>
    /// Lazy set-up; the child order is snapshotted on the first call, so the hierarchy has to be in
    /// its original order by then.
    /// </summary>
    private void EnsureInitialised()
    {
        if (this.isInitialised)
        {
            return;
        }
        this.isInitialised = true;

        // Store all the ordered child game objects for each container that we are given.
        // We need to do this because otherwise, writing code to fix up the hierarchy
        // would require O(n^2) complexity (because calling
        // "transform.IndexOfChild(go.transform)" is itself an O(n) operation.

        this.mapContainersToOrderedChildren = new Dictionary<GameObject, GameObject[]>();
        this.mapContainersToHoldingAreas = new Dictionary<GameObject, GameObject>();
        for (int i = 0; i < this.ContainersToManage.Length; i++)
        {
            GameObject container = this.ContainersToManage[i];
            Transform containerT = container.transform;

            int numChildren = containerT.childCount;
            var orderedChildren = new GameObject[numChildren];
            // Only these snapshot children count as managed; children added later to a container
            // are never found.
            this.mapContainersToOrderedChildren.Add(container, orderedChildren);

            // Define 'ordered children' to mean the children of a "container" Transform. Every
            // "manageable" Transform should itself have a single container.
            for (int j = 0; j < numChildren; j++)
            {
                orderedChildren[j] = containerT.GetChild(j).gameObject;
            }

            // Holding areas are parented to this object, one per container.
            var holdingArea = new GameObject("Holding_" + container.name);
            holdingArea.transform.SetParent(this.transform, worldPositionStays: false);
            this.mapContainersToHoldingAreas.Add(container, holdingArea);
        }

        // For object whose "active" status has been set by the respective MonoBehaviours' Start
        // functions, remove them from their respective containers because otherwise they'll
        // be activated (by this script) when we move the first object that's not active by default.
        for (int i = 0; i < this.ContainersToManage.Length; i++)
        {
            GameObject[] orderedChildren = this.mapContainersToOrderedChildren[this.ContainersToManage[i]];
            // Runs only after every holding area exists, because DetachChild looks one up.
            foreach (GameObject child in orderedChildren)
            {
                if (!child.activeSelf)
                {
                    this.DetachChild(child, allowUnmanaged: false);
                }
            }
        }
    }

    /// <summary>
    /// Attaching happens before activation, and deactivation before detaching, so an active element
    /// is never parked in the holding area.
    /// </summary>
    public void SetCanvasElementActivation(GameObject canvasElement, bool isActive, bool allowUnmanaged = false)
    {
        EnsureInitialised();

        if (isActive)
        {
            AttachChild(canvasElement, allowUnmanaged);
            canvasElement.SetActive(true);
        }
        else
        {
            canvasElement.SetActive(false);
            DetachChild(canvasElement, allowUnmanaged);
        }
    }

    private void AttachChild(GameObject child, bool allowUnmanaged)
    {
        GameObject container = this.FindManagedContainer(child, allowUnmanaged);
        if (container != null)
        {
            // Found before reparenting, so the child is not compared against itself.
            GameObject siblingToInsertBefore = this.FindSiblingToInsertBefore(child, container);
            var chld_transform = child.transform;
            chld_transform.SetParent(container.transform, worldPositionStays: false);
            if (siblingToInsertBefore != null)
            {
                // Takes the sibling's current index, which puts the child directly in front of it;
                // with no later sibling the child stays last.
                chld_transform.SetSiblingIndex(siblingToInsertBefore.transform.GetSiblingIndex());
            }
        }
    }

    private GameObject FindSiblingToInsertBefore(GameObject childToAttach, GameObject container)
    {
        // Loop through the siblings of this container, looking for one that comes later
        // in our overall ordering.
        Transform containerTransform = container.transform;
        int numSiblings = containerTransform.childCount;
        for (int i = 0; i < numSiblings; i++)
        {
            GameObject sibling = containerTransform.GetChild(i).gameObject;
            bool siblingComesAfterUs = IsEarlierInOriginalSortOrder(childToAttach, sibling, container);
            if (siblingComesAfterUs)
            {
                return sibling;
            }
        }

        // All the siblings we looked at occur earlier in the original sort order, so we should insert at the end.
        return null;
    }

    /// <summary>
    /// Whichever of the two appears first in the snapshot wins; throws if neither is there.
    /// </summary>
    private bool IsEarlierInOriginalSortOrder(GameObject child, GameObject compareToChild, GameObject container)
    {
        GameObject[] orderedChildren = this.mapContainersToOrderedChildren[container];
        foreach (GameObject orderedChild in orderedChildren)
        {
            if (orderedChild == child)
            {
                return true;
            }
            if (orderedChild == compareToChild)
            {
                return false;
            }
        }

        throw new ArgumentException("Neither 'child' nor 'compareToChild' is in the original list of children for 'container', but both of them should be.");
    }

    private void DetachChild(GameObject child, bool allowUnmanaged)
    {
        GameObject container = this.FindManagedContainer(child, allowUnmanaged);
        if (container != null)
        {
            GameObject holdingArea = this.mapContainersToHoldingAreas[container];
            child.transform.SetParent(holdingArea.transform, worldPositionStays: false);
        }
    }

    /// <summary>
    /// Linear scan over all snapshots; throws for an unknown object unless allowUnmanaged, in which
    /// case it returns null and callers skip reparenting.
    /// </summary>
    private GameObject FindManagedContainer(GameObject child, bool allowUnmanaged)
    {
        for (int i = 0; i < this.ContainersToManage.Length; i++)
        {
            GameObject container = this.ContainersToManage[i];
            GameObject[] orderedChildren = this.mapContainersToOrderedChildren[container];
            if (Array.IndexOf(orderedChildren, child) >= 0)
            {
                return container;
            }
        }

        if (!allowUnmanaged)
        {
            throw new ArgumentException("The game object '" + child.name + "' is not in any of the managed containers");
        }
        return null;
    }
}
