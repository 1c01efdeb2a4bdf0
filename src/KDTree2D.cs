using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A 2D k-d tree that splits on the median, alternating X and Y. Items must be non-empty and have
/// distinct positions.
/// </summary>
public class KDTree2D<T>
{
	private class Node
	{
		public Node Parent;

		public bool IsLeaf;

		public T LeafValue;

		public Vector2 LeafPosition;

		public bool IsXDimension;

		public float Threshold;

		public Node LeftChild;

		public Node RightChild;
	}

	private Node rootNode;

	public KDTree2D(ICollection<T> items, Func<T, Vector2> itemToPosition)
	{
		// Throws InvalidOperationException for no items and ArgumentException for duplicate
		// positions.
		rootNode = CreateNode(null, items, itemToPosition, true, false);
	}

	public T FindClosestToPoint(Vector2 point, out float distanceSqr)
	{
		return FindClosestLeafToPoint(rootNode, point, out distanceSqr).LeafValue;
	}

	/// <summary>
	/// Descends to the best leaf, then walks back up to fromNode, searching a sibling subtree only
	/// when the splitting line is closer than the best distance so far.
	/// </summary>
	private Node FindClosestLeafToPoint(Node fromNode, Vector2 point, out float distanceSqr)
	{
		float distanceSqr2;
		Node node = FindBestLeafForPoint(fromNode, point, out distanceSqr2);
		if (!fromNode.IsLeaf)
		{
			Node node2 = node;
			Node parent = node.Parent;
			while (true)
			{
				// Squared distance from the point to the split line; if 3 and best is 4, 9 is not
				// below 16... the sibling is skipped only when this is not less than the best
				// distance.
				float num = parent.Threshold - (parent.IsXDimension ? point.x : point.y);
				if (num * num < distanceSqr2)
				{
					Node fromNode2 = ((parent.LeftChild != node2) ? parent.LeftChild : parent.RightChild);
					float distanceSqr3;
					Node node3 = FindClosestLeafToPoint(fromNode2, point, out distanceSqr3);
					if (distanceSqr3 < distanceSqr2)
					{
						node = node3;
						distanceSqr2 = distanceSqr3;
					}
				}
				if (parent == fromNode)
				{
					break;
				}
				node2 = parent;
				parent = parent.Parent;
			}
		}
		distanceSqr = distanceSqr2;
		return node;
	}

	private Node FindBestLeafForPoint(Node fromNode, Vector2 point, out float distanceSqr)
	{
		while (!fromNode.IsLeaf)
		{
			float num = (fromNode.IsXDimension ? point.x : point.y);
			// Points equal to the threshold go left, as in CreateNode.
			fromNode = ((!(num <= fromNode.Threshold)) ? fromNode.RightChild : fromNode.LeftChild);
		}
		distanceSqr = (point - fromNode.LeafPosition).sqrMagnitude;
		return fromNode;
	}

	private Node CreateNode(Node parent, ICollection<T> items, Func<T, Vector2> itemToPosition, bool isXDimension, bool isRetryDueToPointsBeingCoincident)
	{
		List<T> list = new List<T>();
		list.AddRange(items);
		list.Sort(delegate(T a, T b)
		{
			float itemPositionOnDimension3 = GetItemPositionOnDimension(a, itemToPosition, isXDimension);
			float itemPositionOnDimension4 = GetItemPositionOnDimension(b, itemToPosition, isXDimension);
			return (!(itemPositionOnDimension3 < itemPositionOnDimension4)) ? ((itemPositionOnDimension3 > itemPositionOnDimension4) ? 1 : 0) : (-1);
		});
		if (list.Count == 0)
		{
			throw new InvalidOperationException("Cannot have a node with no items");
		}
		if (list.Count == 1)
		{
			return new Node
			{
				Parent = parent,
				IsLeaf = true,
				LeafValue = list[0],
				LeafPosition = itemToPosition(list[0])
			};
		}
		// Odd counts split at the middle item, even counts halfway between the two middle items:
		// values 1, 2, 4, 8 give 3.
		float threshold = (((list.Count % 2 != 0) ? GetItemPositionOnDimension(list[(list.Count - 1) / 2], itemToPosition, isXDimension) : ((GetItemPositionOnDimension(list[list.Count / 2 - 1], itemToPosition, isXDimension) + GetItemPositionOnDimension(list[list.Count / 2], itemToPosition, isXDimension)) / 2f)));
		float maxValue = GetItemPositionOnDimension(list[list.Count - 1], itemToPosition, isXDimension);
		if (threshold >= maxValue)
		{
			// The median equals the maximum, so split just below the maximum instead.
			for (int i = list.Count - 2; i >= 0; i--)
			{
				float value = GetItemPositionOnDimension(list[i], itemToPosition, isXDimension);
				if (value < maxValue)
				{
					threshold = value;
					break;
				}
			}
		}
		List<T> list2 = new List<T>();
		List<T> list3 = new List<T>();
		foreach (T item in list)
		{
			float itemPositionOnDimension = GetItemPositionOnDimension(item, itemToPosition, isXDimension);
			if (itemPositionOnDimension <= threshold)
			{
				list2.Add(item);
			}
			else
			{
				list3.Add(item);
			}
		}
		if (list2.Count > 0 && list3.Count > 0)
		{
			Node node = new Node
			{
				Parent = parent,
				IsLeaf = false,
				IsXDimension = isXDimension,
				Threshold = threshold
			};
			node.LeftChild = CreateNode(node, list2, itemToPosition, !isXDimension, false);
			node.RightChild = CreateNode(node, list3, itemToPosition, !isXDimension, false);
			return node;
		}
		// If all items fall on one side, the other axis is tried once; failing on both means the
		// points coincide.
		if (isRetryDueToPointsBeingCoincident)
		{
			throw new ArgumentException("Two or more points are identical. Not supported.");
		}
		return CreateNode(parent, list, itemToPosition, !isXDimension, true);
	}

	private float GetItemPositionOnDimension(T item, Func<T, Vector2> itemToPosition, bool isXDimension)
	{
		Vector2 vector = itemToPosition(item);
		return isXDimension ? vector.x : vector.y;
	}
}
