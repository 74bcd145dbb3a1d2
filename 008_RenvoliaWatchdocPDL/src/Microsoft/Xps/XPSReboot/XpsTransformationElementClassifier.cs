/*
 * Decides, for each structural element of an XPS document, whether the transformer should delete
 * it, modify it or copy it unchanged, and which transformations a modification uses. A static
 * constructor builds two lookup tables from rule instances, keyed by each element type a rule
 * names, and these instances are shared by every classification. Classify consults the delete
 * table first. It turns to the modify table only when no delete rule fires, collecting into the
 * result item the Transformation of every modify rule that agrees.
 */
using System;
using System.Collections.Generic;

namespace Renvolia.Watchdoc.PDL.Microsoft.Xps.XPSReboot
{
    public class XpsTransformationElementClassifier
    {
        static readonly Dictionary<System.Type, List<IXpsTransformationElementClassifierRule>> ClassifierRulesForDeleteXpsElement;

        static readonly Dictionary<System.Type, List<IXpsTransformationElementClassifierRule>> ClassifierRulesForModifyXpsElement;

        /// <summary>
        /// Rules are grouped by the exact types they list; a rule naming two types appears under
        /// both, and rules keep their list order within each type.
        /// </summary>
        static XpsTransformationElementClassifier()
        {
            Func<List<IXpsTransformationElementClassifierRule>, Dictionary<System.Type, List<IXpsTransformationElementClassifierRule>>> groupByType = l =>
                {
                    var res = new Dictionary<System.Type, List<IXpsTransformationElementClassifierRule>>();
                    foreach (var rule in l)
                    {
                        foreach (var type in rule.EnumerateXpsElementTypesConcerned())
                        {
                            List<IXpsTransformationElementClassifierRule> ruleForType;
                            if (!res.TryGetValue(type, out ruleForType))
                            {
                                ruleForType = new List<IXpsTransformationElementClassifierRule>();
                                res[type] = ruleForType;
                            }
                            ruleForType.Add(rule);
                        }
                    }

                    return res;
                };

            // The order here is the order in which an element's transformations are recorded, and
            // so the order in which XpsTransformer applies them.
            ClassifierRulesForModifyXpsElement = groupByType(
                new List<IXpsTransformationElementClassifierRule>
                {
                    new XpsElementTransformerRemovePictures(),
                    new XpsElementTransformerForceDuplex(),
                    new XpsElementTransformerForceGrayscalePrintTicket(),
                    new XpsElementTransformerForceGrayscaleDOM(),
                    new XpsElementTransformerForceGrayscaleImage(),
                    new XpsElementTransformerForceCopyNumber(),
                    new XpsElementTransformerForceTonerSave(),
                    new XpsElementTransformerDeletePages(),
                    new XpsElementTransformerDeobfuscateFont(),
                    new XpsElementTransformerRewriteResource(),
                    new XpsElementTransformerForceMicrosoftNamespaces()
                });

            // Deletion uses its own rule instance, separate from the one in the modify table.
            ClassifierRulesForDeleteXpsElement = groupByType(
                new List<IXpsTransformationElementClassifierRule>
                {
                    new XpsElementTransformerDeletePages(),
                });
        }


        public XpsTransformationElementClassifierResult Classify(XpsDocument xpsDocument, XpsTransformationParams transformationParams)
        {
            var results = new XpsTransformationElementClassifierResult();
            var xpsStructuralElements = xpsDocument.StructuralElements;
            // Every element gets an item, including those with nothing to do, because the
            // transformer copies those parts into the output too.
            for (int i = 0, count = xpsStructuralElements.Count; i < count; i++)
            {
                var xpsStructuralElement = xpsStructuralElements[i];
                var classifierResultItem = Classify(xpsStructuralElement, transformationParams);
                results.Add(classifierResultItem);
            }

            return results;
        }

        public XpsTransformationElementClassifierResult.Item Classify(XpsStructuralElement xpsStructuralElement, XpsTransformationParams transformationParams)
        {
            var classifierResultItem = new XpsTransformationElementClassifierResult.Item { XpsStructuralElement = xpsStructuralElement };


            // Delete takes precedence: when a delete rule fires, modify rules are not asked and
            // the item carries no transformations.
            if (NeedToDelete(classifierResultItem, transformationParams))
                classifierResultItem.TransformationElementAction = XpsTransformationElementClassifierResult.TransformationElementActions.Delete;
            else
            {
                if (NeedToModify(classifierResultItem, transformationParams))
                    classifierResultItem.TransformationElementAction = XpsTransformationElementClassifierResult.TransformationElementActions.Modify;
                else
                    classifierResultItem.TransformationElementAction = XpsTransformationElementClassifierResult.TransformationElementActions.NothingToDo;
            }

            return classifierResultItem;
        }

        bool NeedToDelete(XpsTransformationElementClassifierResult.Item classifierResultItem, XpsTransformationParams transformationParams)
        {
            // GetType gives the exact runtime type, so a subclass of a registered type finds no
            // rules.
            var type = classifierResultItem.XpsStructuralElement.GetType();
            List<IXpsTransformationElementClassifierRule> rules;
            if (!ClassifierRulesForDeleteXpsElement.TryGetValue(type, out rules))
                return false;

            // Stops at the first rule that asks for deletion.
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                if (rule.NeedToDelete(classifierResultItem.XpsStructuralElement, transformationParams))
                    return true;
            }

            return false;
        }

        bool NeedToModify(XpsTransformationElementClassifierResult.Item classifierResultItem, XpsTransformationParams transformationParams)
        {
            var type = classifierResultItem.XpsStructuralElement.GetType();
            List<IXpsTransformationElementClassifierRule> rules;
            if (!ClassifierRulesForModifyXpsElement.TryGetValue(type, out rules))
                return false;

            bool result = false;
            // Unlike deletion, every rule is asked, and each rule that agrees adds its
            // transformation; a fixed page for which two rules agree ends up with two
            // transformations, in rule order.
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                if (rule.NeedToModify(classifierResultItem.XpsStructuralElement, transformationParams))
                {
                    classifierResultItem.Add(rule.Transformation);
                    result = true;
                }
            }

            return result;
        }
    }
}
