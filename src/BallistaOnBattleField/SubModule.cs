/*
 * Reads the module's config.xml when the module loads and clamps Power into 320–2000, so 5000
 * becomes 2000 and 100 becomes 320. It then gives that same ConfigParam to a new BallistaLogic
 * added to every mission. Its first log call also fixes LogHelper's directory.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BallistaOnBattleField
{
    public class SubModule : MBSubModuleBase
    {
        private ConfigParam config;
        protected override void OnSubModuleLoad()
        {
            LogHelper.WriteToFile("Reading Xml params dir:" + BasePath.Name + "Modules/BallistaOnBattleField/Log/", "Ballista on battle field start", BasePath.Name + "Modules/BallistaOnBattleField/Log/");
            XmlSerializer serializer = new XmlSerializer(typeof(ConfigParam));
            using (StreamReader reader = new StreamReader(BasePath.Name + "Modules/BallistaOnBattleField/config.xml"))
            {
                config = (ConfigParam)serializer.Deserialize(reader);
                reader.Close();
            }
            int pwr = Math.Min(2000,config.Power);
            config.Power=Math.Max(320,pwr);
        }

        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            mission.AddMissionBehaviour(new BallistaLogic(config));
        }
    }
}
