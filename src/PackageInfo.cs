/// <summary>
/// Holds the text of one package element's number, description, systemversion and
/// productdescription children, which ParseNode sets and only this class or a subclass can write.
/// ParseNode looks each child up by relative name, so only direct children match. It stores the
/// child's InnerText, or the empty string when the child or the node itself is absent, so after a
/// call none of the four strings is null.
/// </summary>
public class PackageInfo
{
    public bool IsEnabled
    {
        get;
        protected set;
    }

    public string Number
    {
        get;
        protected set;
    }

    public string Description
    {
        get;
        protected set;
    }

    public string SystemVersion
    {
        get;
        protected set;
    }

    public string ProductDescription
    {
        get;
        protected set;
    }

    public void ParseNode(System.Xml.XmlNode node)
    {
        // A null node, for an absent package element, leaves every field empty like a missing child.
        System.Xml.XmlNode number = node?.SelectSingleNode("number");
        System.Xml.XmlNode description = node?.SelectSingleNode("description");
        System.Xml.XmlNode systemversion = node?.SelectSingleNode("systemversion");
        System.Xml.XmlNode productdescription = node?.SelectSingleNode("productdescription");

        if (number != null)
        {
            // InnerText joins all descendant text, so markup inside the child is flattened, e.g.
            // <number>1<b>2</b></number> gives "12".
            this.Number = number.InnerText;
        }
        else
        {
            this.Number = string.Empty;
        }

        if (description != null)
        {
            this.Description = description.InnerText;
        }
        else
        {
            this.Description = string.Empty;
        }

        if (systemversion != null)
        {
            this.SystemVersion = systemversion.InnerText;
        }
        else
        {
            this.SystemVersion = string.Empty;
        }

        if (productdescription != null)
        {
            this.ProductDescription = productdescription.InnerText;
        }
        else
        {
            this.ProductDescription = string.Empty;
        }
    }
}
