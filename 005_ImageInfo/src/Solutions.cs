using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace ImageInfo
{
   /// <summary>
   /// Class for working with the downloaded recommendations. 
   /// Each download recommendation may contain an array of Solutions.
   /// </summary>
   public class Solutions
   {
      /// <summary>
      /// This is static and shared by every caller. Clear removes all subscribers.
      /// </summary>
      public delegate void DownloadedEventHandler(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract);
      public static event DownloadedEventHandler Downloaded;

      public enum JobOperation
      {
         None,
         Invalid,
         DownloadOnly,
         DownloadAndExtract,
         DownloadAndInstall,
         UpdateCVA,
         List,
         CreateDriverPack,
         Sync
      }

      // The column name in DataTable created from parsing downloaded recommendation.
      public const string COL_SOLUTIONS = "Solutions";
      public const string COL_SOLUTIONS_SUPERSEDED = "Solutions-Superseded";

      public static readonly string XPATH_SOLUTIONS = "ImagePal/Solutions";
      public static readonly string XPATH_SOLUTIONS_SUPERSEDED = "ImagePal/Solutions-Superseded";

      /// <summary>
      /// Items, ItemsSuperseded and Dependencies stay null until Clear runs. Add, FindSoftpaq,
      /// DriverPacks, GetAll and GetSolution(string) need Clear called first.
      /// </summary>
      public static List<SolutionSoftpaq> Items { get; private set; }
      public static List<SolutionSoftpaq> ItemsSuperseded { get; private set; }
      public static List<KnowledgeBase.KBSoftpaq> Dependencies { get; private set; }   // overrides for Dependencies
      /// <summary>
      /// This starts as an empty array, not null, and Clear restores it to empty.
      /// </summary>
      public static CDSPlusDoc[] Advisories { get; private set; } = new CDSPlusDoc[0];   // those of the reference's CDS file

      public static bool DriverPackExists { get; private set; }
      
      /// <summary>
      /// Add a solution. Check for dup.  
      /// </summary>
      private static void Add(SolutionSoftpaq sol, bool isSuperseded = false)
      {
         // A null solution is ignored.
         if (sol != null)
         {
            List<SolutionSoftpaq> items = isSuperseded ? ItemsSuperseded : Items;

            // Ids compare ignoring case and the first entry wins, so a later duplicate is dropped
            // silently. The same Id may still appear in both lists.
            if (items.Find(x => String.Compare(x.Info.Id, sol.Info.Id, true) == 0) == null)
            {
               items.Add(sol);
            }
         }
      }

      /// <summary>
      /// Called to add a column to the DataTable being created as the Recommendation (imagePal.xml) is being
      /// read into memory.
      /// </summary>
      /// <param name="table">The table more data columns are being added to.</param>
      public static void AddDataColumns(DataTable table)
      {
         // The column holds the list reference itself, so changes to the list show through every
         // row that shares it.
         DataColumn[] dataCols = { new DataColumn(COL_SOLUTIONS, typeof(List<SolutionSoftpaq>)) };
         table.Columns.AddRange(dataCols);
      }

      /// <summary>
      /// Get the list of Solutions for the downloaded recommendation.
      /// </summary>
      /// <param name="solutionsRowView">A DataRowView that contains the solutions, the data may 
      /// be in a child relation.</param>
      public static List<SolutionSoftpaq> GetSolutions(DataRowView solutionsRowView)
      {
         // The result stays null, not an empty list, when no Solutions or UpdateInfo child rows
         // exist.
         List<SolutionSoftpaq> results = null;

         // Solutions might be in child rows...
         DataRelationCollection relations = solutionsRowView.Row.Table.ChildRelations;
         foreach (DataRelation relation in relations)
         {
            if (relation.ChildTable.TableName == COL_SOLUTIONS)
            {
               DataRow[] solutionsRows = solutionsRowView.Row.GetChildRows(relation);
               // Only the first Solutions child row is searched for UpdateInfo rows.
               if (solutionsRows.Length > 0)
               {
                  DataRelationCollection subRelations = solutionsRows[0].Table.ChildRelations;
                  foreach (DataRelation subRelation in subRelations)
                  {
                     if (subRelation.ChildTable.TableName == Solution.COL_UPDATEINFO)
                     {
                        // Found Solution array!
                        DataRow[] solutionRows = solutionsRows[0].GetChildRows(subRelation);
                        foreach (DataRow solutionRow in solutionRows)
                        {
                           if (results == null)
                              results = new List<SolutionSoftpaq>();

                           SolutionSoftpaq sol = SolutionSoftpaq.GetInfo(solutionRow);
                           if (sol != null)
                           {
                              sol.SetAdvisories();
                              results.Add(sol);
                           }
                        }
                     }
                  }
               }
            }
         }
         
         return results;
      }

      /// <summary>
      /// Set the 'Solutions' column of the resultRow with the list of Solutions.
      /// </summary>
      /// <param name="resultRow">The row that the 'Solutions' column is being added to.</param>
      /// <param name="solutionsRowView">A DataRowView that contains the Solution perspective of the downloaded recommendation.</param>
      public static void SetSolutions(DataRow resultRow, DataRowView solutionsRowView, out bool isCritical)
      {
         // isCritical becomes true if any solution returned for this row has a critical release
         // type.
         List<SolutionSoftpaq> results = GetSolutions(solutionsRowView);
         isCritical = false;

         // Solutions are registered in Items only once Clear has created the lists, but the row
         // column is set either way.
         if (results != null && Items != null)
         {
            // Let's keep track of all this stuff...
            foreach (SolutionSoftpaq sol in results)
            {
               Add(sol, false);
               if (sol.IsReleaseTypeCritical)
                  isCritical = true;
            }
         }
         
         // This may store null when the row has no solutions.
         resultRow[COL_SOLUTIONS] = results;
      }

      /// <summary>
      /// Set the Solutions
      /// </summary>
      public static void SetSolution(DataRow resultRow, SolutionSoftpaq sol)
      {
         if (sol != null)
         {
            List<SolutionSoftpaq> results = new List<SolutionSoftpaq>();
            results.Add(sol);
            resultRow[COL_SOLUTIONS] = results;
         }
         else
         {
            resultRow[COL_SOLUTIONS] = null;
         }
      }

      /// <summary>
      /// Get the Solution for a downloaded recommendation.
      /// </summary>
      public static SolutionSoftpaq GetSolution(DataRow resultRow)
      {
         // The column may be absent or hold DBNull, and both give null.
         if (resultRow.Table.Columns.Contains(COL_SOLUTIONS) && !(resultRow[COL_SOLUTIONS] is DBNull))
         {
            // Only the first list entry is used as the row's solution.
            List<SolutionSoftpaq> solutions = (List<SolutionSoftpaq>)resultRow[COL_SOLUTIONS];
            if (solutions != null && solutions.Count > 0)
               return solutions[0];   // only one for Solution...
         }
         
         return null;
      }

      /// <summary>
      /// Get the Solution for a recommendation.
      /// </summary>
      public static SolutionSoftpaq GetSolution(Recommendation r)
      {
         if (r.DataContext != null && r.DataContext != null)
         {
            return GetSolution(r.DataContext);
         }

         return null;
      }

      /// <summary>
      /// Find Solution by Id.
      /// </summary>
      public static SolutionSoftpaq GetSolution(string spId, bool fromSuperseded = false)
      {
         // Matching ignores case, and the first match in list order is returned.
         List<SolutionSoftpaq> items = fromSuperseded ? ItemsSuperseded : Items;
         return items.Find(x => String.Compare(x.Info.Id, spId, true) == 0);
      }

      /// <summary>
      /// Get a downloaded Solution by Id.
      /// </summary>
      public static SolutionSoftpaq GetDownloadedSolution(string solId, HashSet<Recommendation> downloadedRecommendation)
      {
         // Recommendation are the downloaded 'rows' not Sols. Determine if the requested SOL is downloaded.
         foreach (Recommendation r in downloadedRecommendation)
         {
            SolutionSoftpaq sol = GetSolution(r);  // contains metadata and location
            // A match needs the same Id ignoring case and a non-empty DownloadedPath. HashSet
            // order decides which of several matches is returned.
            if (String.Compare(sol.Info.Id, solId, true) == 0 && !String.IsNullOrEmpty(sol.DownloadedPath))
               return sol;
         }
         return null;
      }

      /// <summary>
      /// Find the Softpaq in Items.
      /// </summary>
      /// <returns>The Solution is returned if found.</returns>
      public static SolutionSoftpaq FindSoftpaq(KnowledgeBase.SoftpaqInfo softpaq, bool includeSuperseded = false)
      {
         // Current items are searched before superseded ones, so a current match always wins.
         foreach (SolutionSoftpaq candidate in Items)
         {
            if (softpaq.IsMatched(candidate))
            {
               return candidate;
            }
         }
         if (includeSuperseded)
         {
            foreach (SolutionSoftpaq candidate in ItemsSuperseded)
            {
               if (softpaq.IsMatched(candidate))
               {
                  return candidate;
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Look up specific Softpaqs in the KB.
      /// </summary>
      public static void SoftpaqOverridesFromKB()
      {
         KnowledgeBase.KBSoftpaq[] softpaqs = KnowledgeBase.Items.Softpaqs;

         // This must run after GetAll has filled both lists. When several KB entries match, the
         // last non-empty override in KB order wins.
         foreach (SolutionSoftpaq sol in Items)
         {
            KnowledgeBase.KBSoftpaq[] KBmatches = Array.FindAll(softpaqs, kb => kb.IsMatched(sol));
            if (KBmatches.Count() > 0)
            {
               foreach (KnowledgeBase.KBSoftpaq kb in KBmatches)
               {
                  if (!String.IsNullOrEmpty(kb.ReleaseTypeOverride))
                  {
                     sol.Info.ReleaseType = kb.ReleaseTypeOverride;
                  }
               }
            }
         }

         foreach (SolutionSoftpaq sol in ItemsSuperseded)
         {
            KnowledgeBase.KBSoftpaq[] KBmatches = Array.FindAll(softpaqs, kb => kb.IsMatched(sol));
            if (KBmatches.Count() > 0)
            {
               foreach (KnowledgeBase.KBSoftpaq kb in KBmatches)
               {
                  if (!String.IsNullOrEmpty(kb.ReleaseTypeOverride))
                  {
                     sol.Info.ReleaseType = kb.ReleaseTypeOverride;
                  }
               }
            }
         }
      }

      /// <summary>
      /// This expects the view's table to have at least one row, and each Solutions relation found
      /// to have a child row. Only Rows[0] and the first Solutions row are read.
      /// </summary>
      public static void GetAll(DataView dv, StreamReader xml)
      {
         // Solutions
         DataRelationCollection relations = dv.Table.ChildRelations;
         foreach (DataRelation relation in relations)
         {
            bool isSuperseded = false;

            if (relation.ChildTable.TableName == Solutions.COL_SOLUTIONS ||
                relation.ChildTable.TableName == Solutions.COL_SOLUTIONS_SUPERSEDED)
            {
               // The child table name alone decides which list a solution goes to.
               isSuperseded = (relation.ChildTable.TableName == Solutions.COL_SOLUTIONS_SUPERSEDED);
               DataRow[] solutionsRows = dv.Table.Rows[0].GetChildRows(relation);
               DataRelationCollection subRelations = solutionsRows[0].Table.ChildRelations;
               foreach (DataRelation subRelation in subRelations)
               {
                  if (subRelation.ChildTable.TableName == Solution.COL_UPDATEINFO)
                  {
                     // Found Solution array!
                     DataRow[] solutionRows = solutionsRows[0].GetChildRows(subRelation);
                     foreach (DataRow solutionRow in solutionRows)
                     {
                        // A failing entry is logged and skipped so the remaining solutions still
                        // load; that entry is not added.
                        try
                        {
                           SolutionSoftpaq sol = SolutionSoftpaq.GetInfo(solutionRow);
                           if (sol != null)
                           {
                              // add any dependencies to the list of overrides for the KB.
                              KnowledgeBase.KBSoftpaq Dependency = sol.GetDependencies(solutionRow, xml);
                              // The dependency is recorded before SetContents. If SetContents
                              // throws, the dependency stays in the list but the solution does
                              // not.
                              if (Dependency != null)
                                 Dependencies.Add(Dependency);

                              // set the contents of the UpdateInfoContent
                              sol.SetContents(solutionRow, xml);

                              Add(sol, isSuperseded);
                           }
                        }
                        catch (Exception ex)
                        {
                           Logger.Default.WriteLine(String.Format("Solution.GetAll threw an exception {0}", ex.Message));
                        }
                     }
                  }
               }
            }
         }

         // Determine if there are any Driver Packs included in the downloaded recommendation.
         SolutionSoftpaq[] dps = DriverPacks();
         // Only current items count here; superseded driver packs are ignored. DriverPacks returns
         // null rather than an empty array.
         DriverPackExists = dps != null && dps.Length > 0;
      }

      /// <summary>
      /// Attach any advisories.
      /// </summary>
      public static void AttachAdvisories(CDSPlusDoc[] docs)
      {
         // The document array is kept even when no solution matches it.
         Advisories = docs;
         foreach (var items in new List<SolutionSoftpaq>[] { Items, ItemsSuperseded })
         {
            foreach (var sol in items)
            {
               // Solutions with an empty Id are skipped. Matching against the document's Softpaq
               // names ignores case.
               if (!String.IsNullOrEmpty(sol.Info.Id))
               {
                  // find any attached Advisories...
                  CDSPlusDoc[] advisories = Array.FindAll(docs, doc => doc.Softpaqs.Names != null 
                     && Array.Exists(doc.Softpaqs.Names, sp => String.Compare(sp, sol.Info.Id, true) == 0));
                  // Advisories are replaced only when there are matches, so an earlier value stays
                  // when nothing matches.
                  if (advisories.Length > 0)
                     sol.Info.Advisories = advisories;
               }
            }
         }
      }

      public static SolutionSoftpaq[] DriverPacks(bool superseded=false)
      {
         List<SolutionSoftpaq> items = superseded ? ItemsSuperseded : Items;
         List<SolutionSoftpaq> dps = new List<SolutionSoftpaq>();

         foreach (var item in items)
         {
            if (item.IsDriverPack)
               dps.Add(item);
         }

         // This returns null, not an empty array, when there are no driver packs.
         if (dps.Count > 0)
            return dps.ToArray();

         return null;
      }

      public static void OnDownloaded(Recommendation[] downloadedRecommendations, string downloadFolder, bool isDownloadAndExtract)
      {
         if (Downloaded != null)
         {
            Downloaded(downloadedRecommendations, downloadFolder, isDownloadAndExtract);
         }
      }

      /// <summary>
      /// This must run before any method that reads the lists. DriverPackExists keeps its value
      /// until the next GetAll.
      /// </summary>
      public static void Clear()
      {
         Items = new List<SolutionSoftpaq>();
         ItemsSuperseded = new List<SolutionSoftpaq>();
         Dependencies = new List<KnowledgeBase.KBSoftpaq>();
         Advisories = new CDSPlusDoc[0];
         // Clearing the event drops every subscriber, so handlers must subscribe again after each
         // Clear.
         Downloaded = null;
      }
   }
}
