/*
 * Pairs plain Name and Description strings with their XElement counterparts NameXml and
 * DescriptionXml.
 */
using System.Xml.Linq;

namespace AlraNix.Domain.ViewModels;

public interface IEntityXmlMainFields
{
    int Id { get; set; }
    XElement NameXml { get; set; }
    XElement DescriptionXml { get; set; }
    string Name { get; set; }
    string Description { get; set; }
}
