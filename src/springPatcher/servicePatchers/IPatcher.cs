/*
 * Contract for patchers that apply a fix through one parameterless call.
 */
namespace springPatcher.servicePatchers;

public interface IPatcher
{
    void PatchService();
}
