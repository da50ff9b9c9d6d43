/*
 * Holds an order given to a party's leader as plain settable data: its targets, an AiBehavior,
 * score multipliers and flags, and a free-text Action. The nested builder, shared through one
 * static instance, sets an order's mode. In the same call it steers the owner hero's current party
 * toward the order's target settlement.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;

namespace PartyAIOverhaulCommands
{
    // An order given to a clan party's leader (see HeroExtension, PartyAICommandsBehavior).
    public class PartyOrder
    {
        public MobileParty TargetParty { get; set; }
        public Settlement TargetSettlement { get; set; }
        public AiBehavior Behavior { get; set; }
        /// <summary>
        /// The multipliers default to 1 and ScoreMinimum and the initiatives to 0, so an order that
        /// sets none of them starts from neutral values.
        /// </summary>
        public float ScoreMultiplier { get; set; } = 1f;
        public float ScoreMinimum { get; set; } = 0f;
        public float HostileSettlementsScoreMultiplier { get; set; } = 1f;
        public float FriendlyVillagesScoreMultiplier { get; set; } = 1f;
        public float PartyMaintenanceScoreMultiplier { get; set; } = 1f;
        public float OwnClanVillagesScoreMultiplier { get; set; } = 1f;
        public bool LeaveTroopsToGarrisonOtherClans { get; set; }
        public bool AllowRaidingVillages { get; set; }
        public bool AllowJoiningArmies { get; set; }
        public MobileParty TempTargetParty { get; set; }
        public MobileParty OwnerParty { get; set; }
        public Hero OwnerHero { get; set; }
        public float AvoidInitiative { get; set; } = 0f;
        public float AttackInitiative { get; set; } = 0f;
        public bool StopRecruitingTroops { get; set; }
        public bool StopTakingPrisoners { get; set; }
        public string Action { get; set; }

        public PartyOrder()
        {
        }

        public class PartyOrderBuilder
        {
            public static PartyOrderBuilder Instance { get; } = new PartyOrderBuilder();

            // Stay-town order, guarding mode: the party is held at its target settlement.
            public void SetStayTown(PartyOrder order)
            {
                // The Action text is "StayTown" and the stored Behavior is EscortParty, while the
                // movement actually given is a go-to-settlement goal.
                order.Action = "StayTown";
                order.Behavior = AiBehavior.EscortParty;
                // If the owner hero is null or belongs to no party, only the order's fields change
                // and no party is moved.
                order.OwnerHero?.PartyBelongedTo?.Ai.SetMoveGoToSettlement(order.TargetSettlement);
            }

            // Patrol mode: the party patrols around its target settlement.
            public void SetPatrol(PartyOrder order)
            {
                // Unlike SetStayTown, this leaves Action as it was. An order first set to stay in
                // town and then to patrol still reads "StayTown".
                order.Behavior = AiBehavior.PatrolAroundPoint;
                order.OwnerHero?.PartyBelongedTo?.Ai.SetMovePatrolAroundSettlement(order.TargetSettlement);
            }
        }
    }
}
