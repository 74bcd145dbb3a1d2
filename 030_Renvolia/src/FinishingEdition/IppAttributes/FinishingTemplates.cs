using Renvolia.Runtime.Diagnostics;
using Renvolia.Text.RegularExpressions;

namespace Renvolia.FinishingEdition.IppAttributes
{
}
