using System;
using System.Collections.Generic;
#if RELEASE2022 || RELEASE2023
using Microsoft.Win32;
#endif
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZallaNix
{
   public static partial class OneLineDiagram
   {
      public static void FeederSegmentBreakImpl(UIDocument uidoc, string commandName)
      {
         Autodesk.Revit.DB.Document doc = uidoc.Document;
         View view = doc.ActiveView;

         FamilyInstance line = SelectOneLineFeeder("Select feeder segment to break:", uidoc);
         if ((line == null) || !(line.IsValidObject))
            return;

         XYZ firstPoint;
         try
         {
            firstPoint = uidoc.Selection.PickPoint("Specify break point on segment:");
         }
         catch (Autodesk.Revit.Exceptions.OperationCanceledException)
         {
            return;
         }

         using (TransactionGroup transG = new TransactionGroup(doc))
         {
            using (Transaction trans = new Transaction(doc, commandName))
            {
               transG.Start(commandName);
               trans.Start();

               XYZ secondPoint;
               if (!DMUtil.GetSecondPoint(uidoc, firstPoint, out secondPoint, "Specify location for new segment:", true, false))
               {
                  return;
               }

               XYZ start, end;
               if (!GetFeederPoints(line, out start, out end))
                  return;

               XYZ breakPoint = start + (end - start).Normalize() * (end - start).Normalize().DotProduct(firstPoint - start);

               FamilySymbol newLineSymbol = DefaultFeederSegmentSymbol(line, doc);

               if ((newLineSymbol == null) || !(newLineSymbol.IsValidObject))
                  return;

               XYZ feederOffset = DMUtil.Polar(start, DMUtil.Angle(start, end) + Math.PI / 2.0, 1.0);
               // Limit feeder offset direction to towards location selected
               feederOffset = (secondPoint - start).DotProduct(feederOffset - start) * (feederOffset - start);

               if (feederOffset.IsZeroLength())
               {
                  DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                  double offset = DMUtil.Dimscale(view, docInfo.GetDouble("OLD_feeder_offset"));

                  if (offset == 0.0)
                     offset = DMUtil.Dimscale(view, 0.3);

                  feederOffset = DMUtil.Polar(start, DMUtil.Angle(start, end) + Math.PI/2, offset) - start;
               }

               XYZ offsetEnd = breakPoint + feederOffset;
               bool isBreakBeforeDonor = (secondPoint - breakPoint).DotProduct(start - breakPoint) > 0;

               // Deal with symbol location
               int numberBrokensNeedSymboling = 0;
               bool needNewLocation = false;
               double donorSymbolLoc = 0;

               needNewLocation = (line.Symbol.Family.Id != newLineSymbol.Family.Id);

               if (needNewLocation)
               {
                  donorSymbolLoc = DMUtil.GetParamDouble(line, SymbolLocation);

                  if (donorSymbolLoc == 0)
                  {
                     needNewLocation = false;
                  }
               }

               // Dependent

               List<Tuple<IndependentTag, XYZ>> dependents = new List<Tuple<IndependentTag, XYZ>>();

               foreach (ElementId tagId in line.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
               {
                  IndependentTag tag = doc.GetElement(tagId) as IndependentTag;
                  if (tag != null)
                  {
                     dependents.Add(new Tuple<IndependentTag, XYZ>(tag, tag.TagHeadPosition));
                  }
               }


               XYZ lineDirection = (end - start).Normalize();

               FamilyInstance brokenLineOriginal, brokenLineOffset;

               if (isBreakBeforeDonor)
               {
                  // This is the donor line, the new break should be on the left.
                  SetSegmentEnd(line, breakPoint, trans);
                  numberBrokensNeedSymboling = FeederOffset(line, start, breakPoint, feederOffset, view, true, trans);

                  brokenLineOffset = InsertLine(view, offsetEnd, breakPoint, newLineSymbol, trans);
                  brokenLineOriginal = InsertLine(view, breakPoint, end, newLineSymbol, trans);

                  InitializeLinesToMatch(new List<FamilyInstance> { brokenLineOriginal, brokenLineOffset }, line, view);

                  double donor_to_break_dist = start.DistanceTo(breakPoint);
                  if (needNewLocation)
                  {
                     if (donor_to_break_dist < donorSymbolLoc)
                     {
                        SwapSegments(line, brokenLineOriginal, false, view, trans);
                        SetSymbolLocation(brokenLineOriginal, donorSymbolLoc - start.DistanceTo(breakPoint), trans);
                     }
                  }
                  // Now deal with dependents again
                  foreach (Tuple<IndependentTag, XYZ> dep in dependents)
                  {
                     double proj = (dep.Item2 - start).DotProduct(lineDirection);
                     if (proj > donor_to_break_dist)
                     {
                        dep.Item1.AddReferences(new List<Reference> { new Reference(brokenLineOriginal) });
                        dep.Item1.RemoveReferences(new List<Reference> { new Reference(line) });

                        dep.Item1.TagHeadPosition = dep.Item2;
                     }
                     else
                        dep.Item1.TagHeadPosition = dep.Item2 + feederOffset;
                  }
               }
               else
               {
                  SetSegmentStart(line, breakPoint, trans);
                  SetSegmentEnd(line, end, trans);
                  numberBrokensNeedSymboling = FeederOffset(line, breakPoint, end, feederOffset, view, true, trans);

                  brokenLineOriginal = InsertLine(view, start, breakPoint, newLineSymbol, trans);
                  brokenLineOffset = InsertLine(view, breakPoint, offsetEnd, newLineSymbol, trans);

                  InitializeLinesToMatch(new List<FamilyInstance> { brokenLineOriginal, brokenLineOffset }, line, view);

                  double donor_to_break_dist = start.DistanceTo(breakPoint);

                  if (needNewLocation)
                  {
                     if (donorSymbolLoc < donor_to_break_dist)
                     {
                        SwapSegments(line, brokenLineOriginal, false, view, trans);
                        SetSymbolLocation(brokenLineOriginal, donorSymbolLoc, trans);
                     }
                     else
                     {
                        SetSymbolLocation(line, donorSymbolLoc - start.DistanceTo(breakPoint), trans);
                     }
                  }

                  foreach (Tuple<IndependentTag, XYZ> dep in dependents)
                  {
                     double proj = (dep.Item2 - start).DotProduct(lineDirection);
                     if (proj < donor_to_break_dist)
                     {
                        // assign to broken line
                        dep.Item1.AddReferences(new List<Reference> { new Reference(brokenLineOriginal) });
                        dep.Item1.RemoveReferences(new List<Reference> { new Reference(line) });
                        dep.Item1.TagHeadPosition = dep.Item2;
                     }
                     else
                        dep.Item1.TagHeadPosition = dep.Item2 + feederOffset; // refresh
                  }
               }


               DMElementInfo donorInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(line);
               DMElementInfo brokenInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(brokenLineOriginal);

               if (numberBrokensNeedSymboling > 0 && donorInfo.GetBool("IsFirstSegmentFromUpstream"))
               {
                  donorInfo.SetBool("IsFirstSegmentFromUpstream", false);
                  donorInfo.SaveDuringTransaction();
                  brokenInfo.SetBool("IsFirstSegmentFromUpstream", true);
                  brokenInfo.SaveDuringTransaction();
               }

               trans.Commit();
               transG.Assimilate();
            }
         }
      }


      public static void FeederSegmentAddImpl(UIDocument uidoc, string commandName)
      {
         Autodesk.Revit.DB.Document doc = uidoc.Document;
         View view = doc.ActiveView;

         using (TransactionGroup transG = new TransactionGroup(doc, commandName))
         {
            using (Transaction trans = new Transaction(doc))
            {
               transG.Start();
               FamilySymbol newLineSymbol = LoadDefaultFeederSegmentGraphic(doc, true);

               if ((newLineSymbol == null) || !(newLineSymbol.IsValidObject))
               {
                  transG.RollBack();
                  return;
               }

               FamilyInstance collinearFeederLine = SelectOneLineFeeder("Select feeder segment to add to:", uidoc);
               if ((collinearFeederLine == null) || !(collinearFeederLine.IsValidObject))
               {
                  transG.RollBack();
                  return;
               }

               XYZ firstPoint, secondPoint = null;

               XYZ collinearPt0, collinearPt1;
               XYZ startingPoint = null;

               List<FamilyInstance> entireFeeder = FeederFromFeederSegment(collinearFeederLine);

               if (GetFeederPoints(collinearFeederLine, out collinearPt0, out collinearPt1))
               {
                  var nextFeeder0 = FindNextFeeder(entireFeeder, collinearPt0, collinearFeederLine.Id);
                  var nextFeeder1 = FindNextFeeder(entireFeeder, collinearPt1, collinearFeederLine.Id);

                  if (nextFeeder0 != null && nextFeeder1 == null)
                     startingPoint = collinearPt1;
                  else if (nextFeeder0 == null && nextFeeder1 != null)
                     startingPoint = collinearPt0;
               }


               if(startingPoint == null)
               {
                  try
                  {
                     startingPoint = uidoc.Selection.PickPoint("Specify starting point of feeder segment:");
                  }
                  catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                  {
                     transG.RollBack();
                     return;
                  }
               }                 

               if (!DMUtil.GetSecondPoint(uidoc, startingPoint, out secondPoint, "Specify next point of feeder:", false, true))
               {                  
                  transG.RollBack();
                  return;
               }

               // When we got here, the first and second segment are both started.
               trans.Start("trans");

               FamilyInstance newLine = InsertLine(view, startingPoint, secondPoint, newLineSymbol, trans);
               InitializeLineToMatch(newLine, collinearFeederLine, view);

               while (true)
               {
                  firstPoint = secondPoint;
                  
                  if (!DMUtil.GetSecondPoint(uidoc, firstPoint, out secondPoint, "Specify next point of feeder:", true, true))
                     break;

                  newLine = InsertLine(view, firstPoint, secondPoint, newLineSymbol, trans);
                  InitializeLineToMatch(newLine, collinearFeederLine, view);
               }

               trans.Commit();
               transG.Assimilate();
            }
         }

      }
   }
}
