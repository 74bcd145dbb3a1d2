using Renvolia.CrypticCortex.Evaluation;
using Renvolia.ExpertSystems;
using Renvolia.Watchdoc.PDL.Job;
using Renvolia.FinishingEdition.IppAttributes;
using Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes;
using Renvolia.Watchdoc.PDL.Job.Analysis;
using Renvolia.Watchdoc.PDL.PrintingSystems.Ipp;
using Renvolia.Runtime.Diagnostics;
using Renvolia.Text.RegularExpressions;
using Renvolia.Threading;
using Renvolia.Windows;

namespace Renvolia.FinishingEdition.SpoolEdition.SpoolEditionRules
{
}
