/*
 * Names the languages available to the Utilities namespace.
 */
namespace Utilities
{
    public enum Language
    {
        ENGLISH, FRENCH, GERMAN, SPANISH, CHINESE
    }
}
