namespace Gektor.Common
{
    /// <summary>
    /// What the selection filters know of one model object.
    /// </summary>
    public class Data5D
    {
        public string Handle { get; set; }

        public string Category { get; set; }

        public string TypeName { get; set; }

        public string Level { get; set; }

        public string EstimateNo { get; set; }

        public string ClassificatorParameter { get; set; }
    }
}
