/*
 * Two enums: the ContentInitiative values, and the kinds of notification, such as ad or version
 * update.
 */
namespace BraroNo.Models
{
    public enum ContentInitiative
    {
        NONE,
        PUSH,
        SUGGEST,
        BROWSE,
        ASK_FOR
    }

    public enum NotifyType
    {
        Ad,
        VersionUpdate,
        StoryFmUpdate,
        News,
        Greeting
    }
}
