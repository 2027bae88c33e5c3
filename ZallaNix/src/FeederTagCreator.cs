/*
 * Builds the feeder ID text for one feeder model in three styles: a short code, a long code and an
 * ampacity-plus-letter code, plus a bare sequential number. Each style reads the ampacity, phase
 * count, neutral and ground wire sizes, neutral count, isolated and service ground flags, and the
 * neutral-separate flag from the model. Each then writes its result into the model's FeederId
 * before returning it. The first constructor keeps the passed model by reference, so that write
 * lands in the caller's object; the second builds its own model from loose values.
 */
namespace ZallaNix
{
  public class FeederTagCreator
  {
    FeederTagModel _feederTag;
    string _serviceGroundLetter;

    public FeederTagCreator( FeederTagModel feederModel, 
                                  string serviceGroundLetter = "T")
    {
      _feederTag = feederModel;
      // In Short and Long, a service ground appends this letter in place of the plain ground
      // marking.
      _serviceGroundLetter = serviceGroundLetter;
    }

    // constructor
    public FeederTagCreator(int iAmpacity, string sxNeutralWireSize, string sxGroundWireSize, int iPhases,
      bool bNeutralSeparate, bool bIsoGround, int iNeutralWires, bool bServiceGround, string serviceGroundLetter = "T")
    {
      // Fields that are not passed keep the model's defaults, so FeederId starts empty and no
      // group or description is set.
      _feederTag = new FeederTagModel
      {
        Ampacity = iAmpacity,
        Phases = iPhases,
        SxNeutralWireSize = sxNeutralWireSize,
        SxGroundWireSize = sxGroundWireSize,
        IsoGround = bIsoGround,
        NeutralSeparate = bNeutralSeparate,
        NeutralWires = iNeutralWires,
        ServiceGround = bServiceGround
      };

      _serviceGroundLetter = serviceGroundLetter;
    }

    // function for getting the short version of the feeder id
    public string Short()
    {
      string stripAmps;
      int phases;

      // When NeutralSeparate is false, the neutrals are folded into the phase count: one neutral
      // adds 1, and any other NeutralWires value, including the model's default of -1, adds 2. For
      // example, 100 A with 3 phases and one neutral gives "100/4".
      stripAmps = _feederTag.Ampacity.ToString();
      if (!_feederTag.NeutralSeparate)
      {
        // loads, get number of phases
        phases = _feederTag.Phases;
        if (!string.IsNullOrEmpty(_feederTag.SxNeutralWireSize))
        {
          if (_feederTag.NeutralWires == 1)
          {
            phases++;
          }
          else
          {
            phases += 2;
          }
        }

        stripAmps = stripAmps + "/" + phases.ToString();
        // determine ground
        if (string.IsNullOrEmpty(_feederTag.SxGroundWireSize))
        {
          // With no ground size the short form appends "U". A ground that is not a service ground
          // appends nothing, so 3 phases with a plain ground and no neutral gives "100/3".
          stripAmps = stripAmps + "U";
        }
        else if (_feederTag.ServiceGround)
        {
          stripAmps = stripAmps + _serviceGroundLetter;
        }

        // An isolated ground appends "I" after any ground marking, for example "100/4TI" with a
        // service ground.
        if (_feederTag.IsoGround)
        {
          stripAmps = stripAmps + "I";
        }
      }
      else
      // town houses
      {
        // determine phases
        if (_feederTag.Phases == 1)
        {
          // With separate neutrals the phase count is written as is; a count outside 1 to 3 adds
          // no "/n" part at all.
          stripAmps = stripAmps + "/1";
        }
        else if (_feederTag.Phases == 2)
        {
          stripAmps = stripAmps + "/2";
        }
        else if (_feederTag.Phases == 3)
        {
          stripAmps = stripAmps + "/3";
        }

        // the call is the same for single or 3 phase
        if (!string.IsNullOrEmpty(_feederTag.SxNeutralWireSize))
        {
          if (_feederTag.NeutralWires == 1)
          {
            // In the short form a single neutral adds nothing, per-leg neutrals add "NN" and no
            // neutral adds "D". For example, 200 A, 1 phase, no neutral and no ground gives
            // "200/1DU".
            stripAmps = stripAmps + ""; // SINGLE NEUTRAL
          }
          else
          {
            stripAmps = stripAmps + "NN"; // PER LEG NEUTRAL
          }
        }
        else
        {
          stripAmps = stripAmps + "D";
        }

        // determine ground
        if (string.IsNullOrEmpty(_feederTag.SxGroundWireSize))
        {
          stripAmps = stripAmps + "U";
        }
        else if (_feederTag.ServiceGround)
        {
          stripAmps = stripAmps + _serviceGroundLetter;
        }

        if (_feederTag.IsoGround)
        {
          stripAmps = stripAmps + "I";
        }
      }

      // return full feeder tag
      _feederTag.FeederId = stripAmps;

      // The value is stored through the model's FeederId setter, which trims it and, when it
      // changes, marks the model dirty and revalidates the ID.
      return _feederTag.FeederId;
    }

    /// <summary>
    /// Long follows the same skeleton as Short but spells the grounds out. A plain ground appends
    /// "G", an isolated ground "IG", and a missing ground nothing instead of "U". With separate
    /// neutrals, one neutral gives "N" and no neutral gives nothing. For example, 100 A, 3 phases,
    /// one neutral, plain and isolated ground gives "100/4GIG".
    /// </summary>
    public string Long()
    {
      string stripAmps;
      int phases;

      stripAmps = _feederTag.Ampacity.ToString();
      // loads, get number of phases
      if (!_feederTag.NeutralSeparate)
      {
        phases = _feederTag.Phases;

        if (!string.IsNullOrEmpty(_feederTag.SxNeutralWireSize))
        {
          if (_feederTag.NeutralWires == 1)
          {
            phases++;
          }
          else
          {
            phases += 2;
          }
        }

        stripAmps = stripAmps + "/" + phases.ToString();
        // determine ground
        if (!string.IsNullOrEmpty(_feederTag.SxGroundWireSize))
        {
          if (_feederTag.ServiceGround)
          {
            stripAmps = stripAmps + _serviceGroundLetter;
          }
          else
          {
            stripAmps = stripAmps + "G";
          }
        }

        if (_feederTag.IsoGround)
        {
          stripAmps = stripAmps + "IG";
        }
      }
      else
      {
        if (_feederTag.Phases == 1)
        {
          stripAmps = stripAmps + "/1";
        }
        else if (_feederTag.Phases == 2)
        {
          stripAmps = stripAmps + "/2";
        }
        else if (_feederTag.Phases == 3)
        {
          stripAmps = stripAmps + "/3";
        }

        if (!string.IsNullOrEmpty(_feederTag.SxNeutralWireSize))
        {
          if (_feederTag.NeutralWires == 1)
          {
            stripAmps = stripAmps + "N";
          }
          else
          {
            stripAmps = stripAmps + "NN";
          }
        }

        if (!string.IsNullOrEmpty(_feederTag.SxGroundWireSize))
        {
          if (_feederTag.ServiceGround)
          {
            stripAmps = stripAmps + _serviceGroundLetter;
          }
          else
          {
            stripAmps = stripAmps + "G";
          }
        }

        if (_feederTag.IsoGround)
        {
          stripAmps = stripAmps + "IG";
        }
      }

      _feederTag.FeederId = stripAmps;
      return _feederTag.FeederId;
    }

    /// <summary>
    /// The result is the ampacity, a dot and one letter chosen from the phase count, the ground and
    /// service-ground flags and, for separate neutrals, whether a neutral size exists. For example,
    /// 100 A, NeutralSeparate false, 3 phases and a plain ground gives "100.D".
    /// </summary>
    public string SizeLetter()
    {
      string tmp = "";
      string stripAmps = _feederTag.Ampacity.ToString();

      bool hasGround = !string.IsNullOrEmpty(_feederTag.SxGroundWireSize);
      bool hasNeutral = !string.IsNullOrEmpty(_feederTag.SxNeutralWireSize);

      // In this branch Phases is compared with 2, 3 and 4 and the neutral size is not consulted. A
      // service ground turns B, D and F into G, H and I, and any other count gives "J".
      if (!_feederTag.NeutralSeparate)   // 2w, 3w, 4w
      {
        if (_feederTag.Phases == 2 && !hasGround)
        {
          tmp = "A";
        }
        else if (_feederTag.Phases == 2 & hasGround)
        {
          if (_feederTag.ServiceGround)
          {
            tmp = "G";
          }
          else
          {
            tmp = "B";
          }
        }
        else if (_feederTag.Phases == 3 && !hasGround)
        {
          tmp = "C";
        }
        else if (_feederTag.Phases == 3 & hasGround)
        {
          if (_feederTag.ServiceGround)
          {
            tmp = "H";
          }
          else
          {
            tmp = "D";
          }
        }
        else if (_feederTag.Phases == 4 && !hasGround)
        {
          tmp = "E";
        }
        else if (_feederTag.Phases == 4 & hasGround)
        {
          if (_feederTag.ServiceGround)
          {
            tmp = "I";
          }
          else
          {
            tmp = "F";
          }
        }
        else
        {
          tmp = "J"; // something wrong this warrants a manual review
        }
      }
      else  // 1, 2 and 3 phase w/ neutrals
      {
        // One phase ignores the neutral: "A" without a ground, "B" with a plain ground and "K"
        // with a service ground.
        if (_feederTag.Phases == 1)  // 2 and 3 wire
        {
          if (hasGround)
          {
            if (_feederTag.ServiceGround)
            {
              tmp = "K";
            }
            else
            {
              tmp = "B";
            }
          }
          else
          {
            tmp = "A";
          }
        }
        else if (_feederTag.Phases == 2)
        {
          // Two and three phases each cover all four neutral/ground combinations, as C–F and G–J,
          // with L, M and N, O replacing the grounded letters for a service ground. For example,
          // 200 A, 3 phases, a neutral and a service ground gives "200.O".
          if (!hasNeutral && !hasGround)
          {
            tmp = "C";
          }
          else if (!hasNeutral & hasGround)
          {
            if (_feederTag.ServiceGround)
            {
              tmp = "L";
            }
            else
            {
              tmp = "D";
            }
          }
          else if (hasNeutral && !hasGround)
          {
            tmp = "E";
          }
          else if (hasNeutral & hasGround)
          {
            if (_feederTag.ServiceGround)
            {
              tmp = "M";
            }
            else
            {
              tmp = "F";
            }
          }
        }
        else if (_feederTag.Phases == 3)
        {
          if (!hasNeutral && !hasGround)
          {
            tmp = "G";
          }
          else if (!hasNeutral & hasGround)
          {
            if (_feederTag.ServiceGround)
            {
              tmp = "N";
            }
            else
            {
              tmp = "H";
            }
          }
          else if (hasNeutral && !hasGround)
          {
            tmp = "I";
          }
          else if (hasNeutral & hasGround)
          {
            if (_feederTag.ServiceGround)
            {
              tmp = "O";
            }
            else
            {
              tmp = "J";
            }
          }
        }
        else
        {
          // Phase counts other than 1, 2 or 3 in the separate-neutral branch give "P".
          tmp = "P"; // something wrong
        }
      }

      _feederTag.FeederId = stripAmps + "." + tmp;
      return _feederTag.FeederId;
    }

    /// <summary>
    /// Unlike the other styles, this returns only the number's text and leaves the model's FeederId
    /// unchanged.
    /// </summary>
    public string Sequential(int num)
    {
      return num.ToString();
    }
  }
}
