/*
 * Makes ResourceManager implement the transfer job's IResourceManagerMembers, and declares a
 * private add/remove/update mode enum and an interface exposing a settable nullable ManualID.
 */
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;

namespace Garvetix.Ships.Resources
{
    partial class ResourceManager : PermanentShipComponent,
        ResourceTransferJob.IResourceManagerMembers
    {
        private enum JobUpdateMode
        {
            Add,
            Remove,
            Update
        }

        public interface IResourceTransferJobMembers
        {
            CommandID? ManualID { get; set; }
        }
    }
}
