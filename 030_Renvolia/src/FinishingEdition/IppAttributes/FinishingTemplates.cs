
namespace Renvolia.FinishingEdition.IppAttributes
{
}
