/*
 * Attach looks up both bones, falling back to head_g, and does nothing if either is missing. It
 * stores their global rest offset and adds the modifier as a child of the skeleton. Each
 * modification pass then puts headconjure back at the head's posed global origin plus that offset.
 */
using Godot;
using WelleDex.Client.Rendering;

namespace WelleDex.Client.Anim;

/// <summary>Holds the "headconjure" bone at its rest offset from the head bone while the head moves.</summary>
public partial class HeadConjureFollow : SkeletonModifier3D
{
	private int _conjure = -1;
	private int _head = -1;
	private Vector3 _offset;

	public static void Attach(Skeleton3D skeleton)
	{
		var conjure = ModelBuilder.FindBone(skeleton, "headconjure");
		var head = ModelBuilder.FindBone(skeleton, "head");
		if (head < 0)
			head = ModelBuilder.FindBone(skeleton, "head_g");
		if (conjure < 0 || head < 0)
			return;
		var follow = new HeadConjureFollow { Name = "HeadConjureFollow", _conjure = conjure, _head = head };
		follow._offset = skeleton.GetBoneGlobalRest(conjure).Origin - skeleton.GetBoneGlobalRest(head).Origin;
		skeleton.AddChild(follow);
	}

	public override void _ProcessModificationWithDelta(double delta)
	{
		var skeleton = GetSkeleton();
		if (skeleton == null || _conjure >= skeleton.GetBoneCount() || _head >= skeleton.GetBoneCount())
			return;
		var target = skeleton.GetBoneGlobalPose(_head).Origin + _offset;
		var parent = skeleton.GetBoneParent(_conjure);
		// Pose positions are parent-relative, so the target is mapped through the parent's inverse
		// global pose.
		var local = parent >= 0 ? skeleton.GetBoneGlobalPose(parent).AffineInverse() * target : target;
		skeleton.SetBonePosePosition(_conjure, local);
	}
}
