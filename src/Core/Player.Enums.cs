/*
 * Declares five enums nested in the partial Player node class; the file holds no logic.
 */
using Godot;

namespace SELVILOR.Core
{
    public partial class Player : Node2D
    {
        /// <summary>
        /// Values are implicit, counting from Eat = 0 in declaration order, so inserting or
        /// reordering a member changes the integer value of every member after it.
        /// </summary>
        public enum EggoDemondType
        {
            Eat,
            Play,
            Heal,
            Furniture,
            Cloth,
            Touch,
        }

        public enum EggoActionType
        {
            Sleep,
            Eat,
            Play,
            Heal,
            Poo,
            GoOut,
            GoHome,
            Explore,
            EnjoyFurniture,
        }

        /// <summary>
        /// Implicit numbering gives Egg 0 through Old 3, and Youth 4, so a numeric comparison puts
        /// Youth after Old.
        /// </summary>
        public enum PlayerPhase
        {
            Egg,
            Baby,
            Adult,
            Old,
            Youth,
        }

        /// <summary>
        /// None is 0, so it is the value of any PlayerState field that has not been assigned.
        /// </summary>
        public enum PlayerState
        {
            None,
            Idle,
            Walk,
            Eat,
            Poo,
            Sleep,
            Ill,
            Heal,
            Pick,
            Throw,
            Teleport,
            Shift,
            Happy,
            YunDao,
            InEventIdle,
            WildSignIdle,
            WildFlagIdle,
            WildEndTripIdle,
            InGuestRoomIdle,
            Play,
        }

        public enum AttributeType
        {
            Strength,
            Intelligence,
            Charm,
            Fortune,
        }
    }

}
