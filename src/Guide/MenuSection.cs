/*
 * Guide menu sections: Events, which is zero, then Mail.
 */
namespace belvarex.Guide;

internal enum MenuSection
{
    Events,
    Mail,
}
