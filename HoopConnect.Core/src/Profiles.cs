/*
 * Defines profile error categories and a store that loads and saves profile libraries.
 */
namespace HoopConnect.Core;

public enum ProfileErrorKind { InvalidLibrary, InvalidName, DuplicateName, Missing }

public interface IProfileStore
{
    ProfileLibrary Load(bool allowPrompt);
    void Save(ProfileLibrary updated, ProfileLibrary original);
}
