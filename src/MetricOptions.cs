/*
 * Describes the options that change a metric's result, so that results can be compared by
 * IsEqualTo and shown as text by ToString. The base options carry nothing, so any two of the same
 * exact type are equal. The VMAF options also compare their phone-model flag, pool value and model
 * name.
 */
namespace FFMetrics
{
    /// <summary>
    /// The options of a metric that change its result; none for PSNR and SSIM.
    /// </summary>
    public class MetricOptions
    {
        public virtual bool IsEqualTo(MetricOptions other)
        {
            // Equal only for the same runtime type, so a base instance never equals a
            // MetricOptionsVMAF.
            return other != null && other.GetType() == GetType();
        }

        public override string ToString()
        {
            return "";
        }
    }

    public class MetricOptionsVMAF : MetricOptions
    {
        public bool IsUsePhoneModel { get; private set; }
        public VMAFPool Pool { get; private set; }
        public VMAFModel Model { get; private set; }

        public MetricOptionsVMAF(bool isUsePhoneModel, VMAFPool pool, VMAFModel model)
        {
            IsUsePhoneModel = isUsePhoneModel;
            Pool = pool;
            Model = model;
        }

        public override bool IsEqualTo(MetricOptions other)
        {
            // Pool and Model compare by value and name, so two nulls count as equal.
            return other is MetricOptionsVMAF o && o.IsUsePhoneModel == IsUsePhoneModel && o.Pool?.Value == Pool?.Value && o.Model?.Name == Model?.Name;
        }

        public override string ToString()
        {
            return "Model=" + Model?.Name + ", Pool=" + Pool?.Value + (IsUsePhoneModel ? ", PhoneModel" : "");
        }
    }
}
