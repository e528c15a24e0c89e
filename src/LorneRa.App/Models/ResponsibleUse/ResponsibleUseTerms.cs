/*
 * Holds the responsible use dialog text, which is a title, the checkbox label and a body built by
 * joining string literals.
 */
namespace LorneRa.App.Models.ResponsibleUse;

public static class ResponsibleUseTerms
{
    /// <summary>
    /// Numeric version of the terms, kept next to the text so the two stay together.
    /// </summary>
    public const int CurrentVersion = 1;

    public const string Title = "Responsible use";

    public const string CheckboxText =
        "I understand and agree to use LorneRa only for lawful, " +
        "authorized development, testing and sharing.";

    /// <summary>
    /// Paragraphs are separated by \n\n at the end of each concatenated group. Keep that separator
    /// when adding text so the body still breaks into paragraphs.
    /// </summary>
    public const string BodyText =
        "LorneRa can make local apps, APIs and development services " +
        "reachable through a public link.\n\n" +

        "Only share apps and content you own or are allowed to share. " +
        "Do not use LorneRa for illegal, harmful, abusive, infringing, " +
        "phishing, malware, spam or privacy-violating content.\n\n" +

        "Public links are intended for development, testing, demos and quick " +
        "sharing from your own local device. They are not meant as permanent " +
        "production hosting.\n\n" +

        "Anyone with the link may be able to access what your local app " +
        "exposes. You are responsible for your local app, its content, access " +
        "protection and legal use.\n\n" +

        "LorneRa uses Cloudflare tunneling technology for public links. " +
        "Your use may also be subject to Cloudflare's applicable terms and " +
        "policies.\n\n" +

        "Do not expose private dashboards, admin panels, secrets, databases or " +
        "sensitive internal systems unless you fully understand the risk and " +
        "have protected them properly.";
}
