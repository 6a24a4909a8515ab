// Stand-in for the ExtraSkillSlots mod (not available here): the component that names a body's four extra skill slots.
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    public class ExtraSkillLocator : MonoBehaviour
    {
        public GenericSkill extraFirst;
        public GenericSkill extraSecond;
        public GenericSkill extraThird;
        public GenericSkill extraFourth;
    }
}
