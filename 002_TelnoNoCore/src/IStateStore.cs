/*
 * Abstracts persistence of a SavedState: Load reads one back and Save stores one.
 */
namespace TelnoNo.Core;

public interface IStateStore
{
    SavedState Load();
    void Save(SavedState state);
}
