/*
 * Settings read from config.xml, one element per property; SubModule clamps Power before
 * BallistaLogic copies them.
 */
using System.Xml.Serialization;

public class ConfigParam
{
    [XmlElement(ElementName = "DefenderOnly")]
    public bool DefenderOnly { get; set; }

    [XmlElement(ElementName = "AttachPilot")]
    public bool AttachPilot { get; set; }

    [XmlElement(ElementName = "AutoSpawn")]
    public bool AutoSpawn { get; set; }

    [XmlElement(ElementName = "Power")]
    public int Power { get; set; }
}
