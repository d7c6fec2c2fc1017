using DallaTia.Models;

namespace DallaTia.Rotation;

public partial class RotationService
{
}
