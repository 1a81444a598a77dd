/*
 * Base for classes built around an IModuleTask, which the constructor stores in a private field.
 */
#region Using Directives

using Platform.Modules.Abstract;


#endregion

namespace Platform.Modules.Implementation
{
    public abstract class ModuleTaskManager
    {
        private IModuleTask _ModuleTask;

        public ModuleTaskManager(IModuleTask task)
        {
            _ModuleTask = task;
        }
    }
}
