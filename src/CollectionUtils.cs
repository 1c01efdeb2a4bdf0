/*
 * Provides an in-place array shuffle and a way to fill a UI list from a data collection by cloning
 * a template as its siblings. The template is expected at child 0 of its parent and is hidden,
 * with data row i at child i + 1. Replace reuses existing rows, creates missing ones and destroys
 * extras, while Prepend and Append always create new rows and pass -1 as the index.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class CollectionUtils
{
    public static void ShuffleArray<T>(T[] array)
    {
        for (var i = 0; i < array.Length; ++i)
        {
            // Each slot i is swapped with one chosen from i onward, so slots already filled are
            // never revisited.
            SwapAtIndices(array, i, NumericUtils.ThreadSafeRandomInRange(i, array.Length));
        }
    }

    private static void SwapAtIndices<T>(T[] array, int index1, int index2)
    {
        if (index1 != index2)
        {
            var temp = array[index1];
            array[index1] = array[index2];
            array[index2] = temp;
        }
    }

    public enum MappingMode
    {
        Replace,
        Prepend,
        Append
    };

    public static void MapCollectionToTemplateSiblings<TData, TTemplate>(
        IList<TData> collection,
        TTemplate template,
        System.Action<int, TData, TTemplate> populateItem
    ) where TTemplate : Component
    {
        MapCollectionToTemplateSiblings(MappingMode.Replace, collection, template, populateItem);
    }
    public static void MapCollectionToTemplateSiblings<TData, TTemplate>(
        MappingMode mode,
        IList<TData> collection,
        TTemplate template,
        System.Action<int, TData, TTemplate> populateItem
    ) where TTemplate: Component
    {

        var container = template.transform.parent;
        template.gameObject.SetActive(false);
        switch (mode)
        {
            case MappingMode.Prepend:
                // Walking backward while each clone goes to sibling index 1 leaves rows in
                // collection order; e.g. [a, b] inserts b, then a ahead of it.
                for (var i = collection.Count - 1; i >= 0; --i)
                {
                    populateItem(-1, collection[i], InsertRow(container, template, prepend: true).GetComponent<TTemplate>());
                }
                break;
            case MappingMode.Append:
                for (var i = 0; i < collection.Count; ++i)
                {
                    populateItem(-1, collection[i], InsertRow(container, template, prepend: false).GetComponent<TTemplate>());
                }
                break;
            case MappingMode.Replace:
                for (var i = 0; i < collection.Count; ++i)
                {
                    // E.g. three items and a container holding the template plus one row: child 1
                    // is reused, then rows for i = 1 and i = 2 are created.
                    if (i + 1 >= container.childCount)
                    {
                        InsertRow(container, template, prepend: false);
                    }
                    var existingRow = container.GetChild(i + 1).GetComponent<TTemplate>();
                    populateItem(i, collection[i], existingRow);
                }
                // Any child past the last populated row is removed, including rows left over from
                // a longer earlier collection; Destroy takes effect at frame end, so childCount
                // stays steady during this loop.
                var extraRowsDuplicatedFromInterfaceDesign = new List<GameObject>();
                for (var i = collection.Count + 1; i < container.childCount; ++i)
                {
                    extraRowsDuplicatedFromInterfaceDesign.Add(container.GetChild(i).gameObject);
                }
                foreach (var row in extraRowsDuplicatedFromInterfaceDesign)
                {
                    Object.Destroy(row);
                }
                break;
        }
    }

    private static Transform InsertRow(Transform container, Component template, bool prepend)
    {
        // The clone copies the template's inactive state, so it is activated only after being
        // parented; worldPositionStays false keeps the template's local layout values.
        var result = Object.Instantiate(template);
        var resultTransform = result.transform;
        resultTransform.SetParent(container, worldPositionStays: false);
        if (prepend)
        {
            resultTransform.SetSiblingIndex(1);
        }
        result.gameObject.SetActive(true);
        return resultTransform;
    }
}
