/*
 * A 2D k-d tree that finds the item nearest a point. The constructor builds it once, splitting at
 * the median and switching axis at each level, starting with x. A query walks down to the leaf on
 * the point's side, then climbs back up. On the way it searches a sibling subtree only when the
 * splitting line is closer than the best match so far.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KDTree2D<T>
{
	/// <summary>
	/// A leaf holds one item and its position. An inner node holds its axis, threshold and both
	/// children. Parent lets the search climb back up.
	/// </summary>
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

	/// <summary>
	/// Throws InvalidOperationException for an empty collection, and ArgumentException when two
	/// items share a position.
	/// </summary>
	public KDTree2D(ICollection<T> items, Func<T, Vector2> itemToPosition)
	{
		rootNode = CreateNode(null, items, itemToPosition, true, false);
	}

	/// <summary>
	/// distanceSqr is the squared distance to the returned item.
	/// </summary>
	public T FindClosestToPoint(Vector2 point, out float distanceSqr)
	{
		return FindClosestLeafToPoint(rootNode, point, out distanceSqr).LeafValue;
	}

	/// <summary>
	/// Climbs only as far as fromNode, so each recursive call on a sibling searches that subtree
	/// alone.
	/// </summary>
	private Node FindClosestLeafToPoint(Node fromNode, Vector2 point, out float distanceSqr)
	{
		float bestDistanceSqr;
		Node bestLeaf = FindBestLeafForPoint(fromNode, point, out bestDistanceSqr);
		if (!fromNode.IsLeaf)
		{
			Node childOnPath = bestLeaf;
			Node parent = bestLeaf.Parent;
			while (true)
			{
				float offsetFromSplit = parent.Threshold - (parent.IsXDimension ? point.x : point.y);
				// The sibling can hold a closer item only if the squared gap to the split is below
				// the best found. Example: best 4 (distance 2) with the point 1.5 from the split
				// gives 2.25 < 4, so the sibling is searched.
				if (offsetFromSplit * offsetFromSplit < bestDistanceSqr)
				{
					Node siblingNode = ((parent.LeftChild != childOnPath) ? parent.LeftChild : parent.RightChild);
					float siblingDistanceSqr;
					Node siblingBestLeaf = FindClosestLeafToPoint(siblingNode, point, out siblingDistanceSqr);
					if (siblingDistanceSqr < bestDistanceSqr)
					{
						bestLeaf = siblingBestLeaf;
						bestDistanceSqr = siblingDistanceSqr;
					}
				}
				if (parent == fromNode)
				{
					break;
				}
				childOnPath = parent;
				parent = parent.Parent;
			}
		}
		distanceSqr = bestDistanceSqr;
		return bestLeaf;
	}

	private Node FindBestLeafForPoint(Node fromNode, Vector2 point, out float distanceSqr)
	{
		while (!fromNode.IsLeaf)
		{
			float coordinate = (fromNode.IsXDimension ? point.x : point.y);
			// Values equal to the threshold go left, the same rule CreateNode uses to split items.
			fromNode = ((!(coordinate <= fromNode.Threshold)) ? fromNode.RightChild : fromNode.LeftChild);
		}
		distanceSqr = (point - fromNode.LeafPosition).sqrMagnitude;
		return fromNode;
	}

	private Node CreateNode(Node parent, ICollection<T> items, Func<T, Vector2> itemToPosition, bool isXDimension, bool isRetryDueToPointsBeingCoincident)
	{
		List<T> sortedItems = new List<T>();
		sortedItems.AddRange(items);
		sortedItems.Sort(delegate(T a, T b)
		{
			float positionA = GetItemPositionOnDimension(a, itemToPosition, isXDimension);
			float positionB = GetItemPositionOnDimension(b, itemToPosition, isXDimension);
			return (!(positionA < positionB)) ? ((positionA > positionB) ? 1 : 0) : (-1);
		});
		if (sortedItems.Count == 0)
		{
			throw new InvalidOperationException("Cannot have a node with no items");
		}
		if (sortedItems.Count == 1)
		{
			return new Node
			{
				Parent = parent,
				IsLeaf = true,
				LeafValue = sortedItems[0],
				LeafPosition = itemToPosition(sortedItems[0])
			};
		}
		// Odd counts take the middle value; even counts take the mean of the middle two. Example:
		// 1,2,3 gives 2, and 1,2,3,4 gives 2.5.
		float threshold = (((sortedItems.Count % 2 != 0) ? GetItemPositionOnDimension(sortedItems[(sortedItems.Count - 1) / 2], itemToPosition, isXDimension) : ((GetItemPositionOnDimension(sortedItems[sortedItems.Count / 2 - 1], itemToPosition, isXDimension) + GetItemPositionOnDimension(sortedItems[sortedItems.Count / 2], itemToPosition, isXDimension)) / 2f)));
		float maxValue = GetItemPositionOnDimension(sortedItems[sortedItems.Count - 1], itemToPosition, isXDimension);
		if (threshold >= maxValue)
		{
			// The median equals the maximum, so split just below the maximum instead.
			for (int i = sortedItems.Count - 2; i >= 0; i--)
			{
				// Example: 1,5,5,5 has median 5, equal to the max, so the threshold becomes 1,
				// with {1} going left and the rest going right. If all values are equal, nothing
				// is found and everything goes left.
				float value = GetItemPositionOnDimension(sortedItems[i], itemToPosition, isXDimension);
				if (value < maxValue)
				{
					threshold = value;
					break;
				}
			}
		}
		List<T> leftItems = new List<T>();
		List<T> rightItems = new List<T>();
		foreach (T item in sortedItems)
		{
			float itemPositionOnDimension = GetItemPositionOnDimension(item, itemToPosition, isXDimension);
			if (itemPositionOnDimension <= threshold)
			{
				leftItems.Add(item);
			}
			else
			{
				rightItems.Add(item);
			}
		}
		// The node splits only when both sides get at least one item.
		if (leftItems.Count > 0 && rightItems.Count > 0)
		{
			Node node = new Node
			{
				Parent = parent,
				IsLeaf = false,
				IsXDimension = isXDimension,
				Threshold = threshold
			};
			node.LeftChild = CreateNode(node, leftItems, itemToPosition, !isXDimension, false);
			node.RightChild = CreateNode(node, rightItems, itemToPosition, !isXDimension, false);
			return node;
		}
		// An empty side means every item shares this coordinate. One retry on the other axis
		// follows, and if that axis also fails the positions are identical.
		if (isRetryDueToPointsBeingCoincident)
		{
			throw new ArgumentException("Two or more points are identical. Not supported.");
		}
		// The retry keeps the same parent, so the node it returns takes this node's place in the
		// tree.
		return CreateNode(parent, sortedItems, itemToPosition, !isXDimension, true);
	}

	private float GetItemPositionOnDimension(T item, Func<T, Vector2> itemToPosition, bool isXDimension)
	{
		Vector2 position = itemToPosition(item);
		return isXDimension ? position.x : position.y;
	}
}
