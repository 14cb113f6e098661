/*
 * Fills a container with one colour icon for each gene that matches a body part and gene index,
 * with unlocked genes listed first. InitPanel clears the container, runs the filtered and sorted
 * gene query, instantiates the icon scene for each gene, and passes it the gene, its icon and its
 * unlock flag from the current save profile.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using SELVILOR.Core;
using SELVILOR.Misc;
namespace SELVILOR.UI
{
    public partial class ColorSubPanel : Godot.Control
    {
        [Export]
        public Control container;
        [Export]
        public PackedScene colorIconPrefab;
        public override void _Ready()
        {
            base._Ready();
        }

        /// <summary>
        /// The sort key is the unlock flag in descending order, so unlocked genes (true) come
        /// before locked ones, and genes missing from the profile count as locked.
        /// OrderByDescending is stable, so each group keeps the order FilterGene returned.
        /// </summary>
        IEnumerable<Gene> IterateGeneColors(string part, int geneIndex) =>
            GameData.Instance.FilterGene(
                g => g.geneIndex == geneIndex && g.part == part
                )
                .OrderByDescending(
                    g =>
                        SaveSystem.Instance.CurProfile.GeneUnlocked.TryGetValue(
                            g.id,
                            out bool unlocked
                        )
                        && unlocked
                );

        public void InitPanel(string part, int geneIndex)
        {
            Log.Debug($"[ColorSubPanel] Init panel part: {part} geneIndex: {geneIndex}");
            //清理原有数据
            container.RemoveAllChildren();

            // The query is deferred: the Count() in the log below and the foreach each enumerate
            // it, so the sort runs twice.
            var colorList = IterateGeneColors(part, geneIndex);

            Log.Debug($"[ColorSubPanel] colorList count: {colorList.Count()}");

            foreach (var item in colorList)
            {
                Log.Debug($"[ColorSubPanel] geneId: {item.id}");
                SubPanelColorItem colorElement =
                    colorIconPrefab.Instantiate<SubPanelColorItem>();
                // A gene with no entry in GeneUnlocked is shown as locked.
                if (SaveSystem.Instance.CurProfile.GeneUnlocked.TryGetValue(
                    item.id,
                    out bool unlocked
                ))
                {
                    colorElement.SetData(
                            item,
                           item.skinCustom.colorIcon,
                            unlocked
                        );
                }
                else
                {
                    colorElement.SetData(
                           item,
                             item.skinCustom.colorIcon
                           , false
                       );
                }

                container.AddChild(colorElement);
            }
        }
    }
}
