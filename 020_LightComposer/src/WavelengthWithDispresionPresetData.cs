/*
 * Extends the dispersion preset selection with a Wavelength that JSON and data-contract
 * serialization both require, and an optional Interaction that defaults to empty.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

[DataContract]
public class WavelengthWithDispersionPresetData: DispersionPresetSelectionData {
    [JsonProperty(Required = Required.Always)]
    [DataMember(IsRequired = true)]
    public double Wavelength { get; set; }

    [JsonProperty(Required = Required.Default)]
    [DataMember(IsRequired = false)]
    public string Interaction { get; set; } = "";

    public WavelengthWithDispersionPresetData() {
    }
}
