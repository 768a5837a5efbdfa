using UnityEngine;

namespace GoodTidings;

internal sealed class Follow : MonoBehaviour
{
    public Transform Target;
    public float Up, Back, Right;
    /// <summary>When set, the offsets follow this transform's axes instead of the target's; with FrameRotation
    /// its rotation is taken too. When Bone is set, the seat instead keeps its rest offset from that bone and
    /// turns with it.</summary>
    public Transform Frame;
    public bool FrameRotation;
    public Transform Bone;
    public Vector3 RestSeat, RestBone;
    public Quaternion RestBoneTurn = Quaternion.identity;

    private void LateUpdate()
    {
        // The follower removes itself once its target is gone.
        if (Target == null) { Object.Destroy(gameObject); return; }
        if (Bone != null)
        {
            // Up, Back and Right are world-axis nudges added to the rest seat.
            var seat = RestSeat + Vector3.up * Up - Vector3.forward * Back + Vector3.right * Right;
            // The bone turned off its starting angle turns the seat with it.
            var turn = Bone.rotation * Quaternion.Inverse(RestBoneTurn);
            // With the bone at its rest angle, the turn is the identity and the seat sits at
            // Bone.position + (seat - RestBone).
            transform.SetPositionAndRotation(Bone.position + turn * (seat - RestBone), turn); return;
        }
        // Without a Frame, up is world up while forward and right come from the target.
        var up = Frame ? Frame.up : Vector3.up;
        var fwd = Frame ? Frame.forward : Target.forward;
        var right = Frame ? Frame.right : Target.right;
        transform.SetPositionAndRotation(Target.position + up * Up - fwd * Back + right * Right,
            FrameRotation && Frame ? Frame.rotation : Target.rotation);
    }
}
