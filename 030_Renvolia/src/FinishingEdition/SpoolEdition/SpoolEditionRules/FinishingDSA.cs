using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes;
using Renvolia.Threading;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
}
