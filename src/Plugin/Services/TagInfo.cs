/*
 * Carries the layer and project identity handed to task groups and tasks; ProcessingTaskGroupInfo
 * copies all five values and ProcessingTaskInfo reads only LayerGuid.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    internal class TagInfo
    {
        public Guid LayerGuid { get; set; }

        public string LayerName { get; set; }

        public string Identification { get; set; }

        public Guid ProjectGuid { get; set; }

        public string ProjectName { get; set; }

        /// <summary>
        /// Starts with empty GUIDs and null names until the caller fills them in.
        /// </summary>
        public TagInfo()
        {
            LayerGuid = Guid.Empty;
            LayerName = null;
            Identification = null;
            ProjectGuid = Guid.Empty;
            ProjectName = null;
        }
    }
}
