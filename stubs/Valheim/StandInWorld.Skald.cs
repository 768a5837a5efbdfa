// Stand-in world for the skald: the festive outfit's worn looks skinned to the bones of the player's body they cover.
using System.Linq;
using UnityEngine;

public static partial class StandInWorld
{
    private static void SkaldOutfit(Stage stage)
    {
        if (stage != Stage.Prefabs) return;
        foreach (var (item, covers) in new[]
        {
            ("HelmetCelebration", "Hips Spine Spine1 Spine2 Neck Head Helmet_attach"),
            ("ArmorBronzeChest", "Hips Spine Spine1 Spine2 LeftShoulder LeftArm LeftForeArm RightShoulder RightArm RightForeArm"),
            ("ArmorBronzeLegs", "Hips LeftUpLeg LeftLeg LeftFoot RightUpLeg RightLeg RightFoot"),
        })
        {
            var attach = GetPrefab(item).transform.Find("attach_skin");
            var plain = attach.GetComponentInChildren<SkinnedMeshRenderer>(true);
            var mat = plain.sharedMaterial;
            Object.DestroyImmediate(plain.gameObject);
            Rig(attach.gameObject, item + "_mesh", "Armature", PlayerBones.Where(b => covers.Split(' ').Contains(b.Item1)).ToArray(), mat);
        }
    }
}
