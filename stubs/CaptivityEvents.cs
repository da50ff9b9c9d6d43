// Stand-in for another mod, Captivity Events: its brothel behaviour, as the files reach it (a list of brothels,
// each with its settlement and captive prostitutes). Not that mod itself.
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;

namespace CaptivityEvents.Brothel
{
    public class CEBrothel
    {
        public Settlement Settlement;
        public List<CharacterObject> CaptiveProstitutes = new List<CharacterObject>();

        public CEBrothel(Settlement settlement)
        {
            Settlement = settlement;
        }
    }

    public class CEBrothelBehavior : CampaignBehaviorBase
    {
        private readonly List<CEBrothel> _brothelList = new List<CEBrothel>();

        public CEBrothel AddBrothel(Settlement settlement)
        {
            var brothel = new CEBrothel(settlement);
            _brothelList.Add(brothel);
            return brothel;
        }

        public override void RegisterEvents()
        {
        }

        public override void SyncData(IDataStore dataStore)
        {
        }
    }
}
