// A stand-in for the One_Sgp4 library, which no registry here serves. It holds only the members
// StarLink's Propagator calls, and does their real work: near-earth SGP4 with the WGS-84
// constants, written from the published model (Spacetrack Report #3 and its later revision).
// Deep-space orbits (a period of 225 minutes or more) are refused: every Starlink orbit is
// near-earth.

namespace One_Sgp4;

/// <summary>The library's enumerations.</summary>
public static class Enum
{
    public enum satClass { UNCLASSIFIED, CLASSIFIED, SECRET }
}

/// <summary>An instant, kept to the tick, told as a year and a day of that year.</summary>
public sealed class EpochTime(DateTime utc)
{
    internal DateTime Utc { get; } = utc;

    public int getYear() => Utc.Year;

    /// <summary>The day of the year with its fraction: 1.0 is 1 January at 0h.</summary>
    public double getEpoch() => 1.0 + (Utc - new DateTime(Utc.Year, 1, 1)).TotalDays;
}

/// <summary>One two-line element set. Only what SGP4 needs is kept.</summary>
public sealed class Tle
{
    internal readonly int EpochYear;
    internal readonly double EpochDay, Bstar, Inclination, Node, Eccentricity, Perigee, MeanAnomaly, MeanMotion;

    public Tle(string name, string id, Enum.satClass classification, int launchYear, int launchNumber,
               string piece, int epochYear, double epochDay, double firstMeanMotionDerivative,
               double secondMeanMotionDerivative, double bStar, double ephemerisType, int elementSetNumber,
               int checksum1, int catalogNumber, double inclination, double rightAscension, double eccentricity,
               double argumentOfPerigee, double meanAnomaly, double meanMotion, double revolutionNumber,
               int checksum2)
    {
        EpochYear = epochYear;
        EpochDay = epochDay;
        Bstar = bStar;
        Inclination = inclination;
        Node = rightAscension;
        Eccentricity = eccentricity;
        Perigee = argumentOfPerigee;
        MeanAnomaly = meanAnomaly;
        MeanMotion = meanMotion;
    }

    /// <summary>Two-digit years from 57 on are in the 1900s, as in the element set format.</summary>
    internal DateTime YearStart => new(EpochYear < 57 ? 2000 + EpochYear : 1900 + EpochYear, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}

/// <summary>One propagated position, km, in the TEME frame.</summary>
public sealed class Sgp4Data(double x, double y, double z)
{
    public double getX() => x;
    public double getY() => y;
    public double getZ() => z;
}

/// <summary>Near-earth SGP4.</summary>
public sealed class Sgp4
{
    public enum wgsConstant { WGS_84 }

    private readonly Tle tle;

    /// <summary>WGS-84 is the only set of constants offered, so the choice is not kept.</summary>
    public Sgp4(Tle tle, wgsConstant constants) => this.tle = tle;

    // WGS-84: Earth's radius (km), gravitational parameter (km^3/s^2) and zonal harmonics.
    private const double RadiusKm = 6378.137, Mu = 398600.5;
    private const double J2 = 0.00108262998905, J3 = -0.00000253215306, J4 = -0.00000161098761;
    private const double J3OverJ2 = J3 / J2, TwoThirds = 2.0 / 3.0, TwoPi = 2 * Math.PI;
    private static readonly double Xke = 60.0 / Math.Sqrt(RadiusKm * RadiusKm * RadiusKm / Mu);

    private readonly List<Sgp4Data> _results = [];

    // Set once from the elements; names follow the published model.
    private double _ecco, _inclo, _nodeo, _argpo, _mo, _no, _bstar;
    private double _con41, _x1mth2, _x7thm1, _cc1, _cc4, _cc5, _d2, _d3, _d4, _delmo, _eta, _sinmao;
    private double _mdot, _argpdot, _nodedot, _nodecf, _omgcof, _xmcof, _t2cof, _t3cof, _t4cof, _t5cof;
    private double _xlcof, _aycof;
    private bool _simple;

    public List<Sgp4Data> getResults() => _results;

    /// <summary>
    /// Positions at start and every step after it up to and including stop. Throws
    /// ArgumentException for elements SGP4 cannot take, InvalidOperationException once decayed.
    /// </summary>
    public void runSgp4Cal(EpochTime start, EpochTime stop, double stepMinutes)
    {
        if (stepMinutes <= 0) throw new ArgumentException("The step must be positive.", nameof(stepMinutes));
        Initialize();
        // Minutes from the element set's epoch to the start and the stop.
        double from = (start.Utc - tle.YearStart).TotalMinutes - (tle.EpochDay - 1) * 1440;
        double span = (stop.Utc - start.Utc).TotalMinutes;
        _results.Clear();
        for (int i = 0; i * stepMinutes <= span + 1e-9; i++)
            _results.Add(Position(from + i * stepMinutes));
    }

    private void Initialize()
    {
        const double Degrees = Math.PI / 180;
        _ecco = tle.Eccentricity;
        _inclo = tle.Inclination * Degrees;
        _nodeo = tle.Node * Degrees;
        _argpo = tle.Perigee * Degrees;
        _mo = tle.MeanAnomaly * Degrees;
        _bstar = tle.Bstar;
        double noKozai = tle.MeanMotion * TwoPi / 1440.0;
        if (noKozai <= 0 || _ecco < 0 || _ecco >= 1)
            throw new ArgumentException("The element set has no valid orbit.");

        // Recover the original mean motion and semi-major axis from the Kozai mean motion.
        double omeosq = 1 - _ecco * _ecco;
        double rteosq = Math.Sqrt(omeosq);
        double cosio = Math.Cos(_inclo), sinio = Math.Sin(_inclo);
        double cosio2 = cosio * cosio;
        double ak = Math.Pow(Xke / noKozai, TwoThirds);
        double d1 = 0.75 * J2 * (3 * cosio2 - 1) / (rteosq * omeosq);
        double del = d1 / (ak * ak);
        double adel = ak * (1 - del * del - del * (1.0 / 3.0 + 134 * del * del / 81));
        del = d1 / (adel * adel);
        _no = noKozai / (1 + del);
        if (TwoPi / _no >= 225)
            throw new ArgumentException("A deep-space orbit (225 minutes or more) is not supported.");

        double ao = Math.Pow(Xke / _no, TwoThirds);
        double po = ao * omeosq;
        double con42 = 1 - 5 * cosio2;
        _con41 = -con42 - cosio2 - cosio2;
        double posq = po * po;
        double rp = ao * (1 - _ecco);
        _simple = rp < 220 / RadiusKm + 1;

        // The atmosphere's density function, lowered for perigees under 156 km.
        double sfour = 78 / RadiusKm + 1;
        double qzms24 = Math.Pow((120 - 78) / RadiusKm, 4);
        double perigee = (rp - 1) * RadiusKm;
        if (perigee < 156)
        {
            sfour = perigee < 98 ? 20 : perigee - 78;
            qzms24 = Math.Pow((120 - sfour) / RadiusKm, 4);
            sfour = sfour / RadiusKm + 1;
        }

        double pinvsq = 1 / posq;
        double tsi = 1 / (ao - sfour);
        _eta = ao * _ecco * tsi;
        double etasq = _eta * _eta;
        double eeta = _ecco * _eta;
        double psisq = Math.Abs(1 - etasq);
        double coef = qzms24 * Math.Pow(tsi, 4);
        double coef1 = coef / Math.Pow(psisq, 3.5);
        double cc2 = coef1 * _no * (ao * (1 + 1.5 * etasq + eeta * (4 + etasq))
                     + 0.375 * J2 * tsi / psisq * _con41 * (8 + 3 * etasq * (8 + etasq)));
        _cc1 = _bstar * cc2;
        double cc3 = _ecco > 1e-4 ? -2 * coef * tsi * J3OverJ2 * _no * sinio / _ecco : 0;
        _x1mth2 = 1 - cosio2;
        _cc4 = 2 * _no * coef1 * ao * omeosq * (_eta * (2 + 0.5 * etasq) + _ecco * (0.5 + 2 * etasq)
               - J2 * tsi / (ao * psisq) * (-3 * _con41 * (1 - 2 * eeta + etasq * (1.5 - 0.5 * eeta))
               + 0.75 * _x1mth2 * (2 * etasq - eeta * (1 + etasq)) * Math.Cos(2 * _argpo)));
        _cc5 = 2 * coef1 * ao * omeosq * (1 + 2.75 * (etasq + eeta) + eeta * etasq);

        // Secular rates of the mean anomaly, perigee and node.
        double cosio4 = cosio2 * cosio2;
        double temp1 = 1.5 * J2 * pinvsq * _no;
        double temp2 = 0.5 * temp1 * J2 * pinvsq;
        double temp3 = -0.46875 * J4 * pinvsq * pinvsq * _no;
        _mdot = _no + 0.5 * temp1 * rteosq * _con41 + 0.0625 * temp2 * rteosq * (13 - 78 * cosio2 + 137 * cosio4);
        _argpdot = -0.5 * temp1 * con42 + 0.0625 * temp2 * (7 - 114 * cosio2 + 395 * cosio4)
                   + temp3 * (3 - 36 * cosio2 + 49 * cosio4);
        double xhdot1 = -temp1 * cosio;
        _nodedot = xhdot1 + (0.5 * temp2 * (4 - 19 * cosio2) + 2 * temp3 * (3 - 7 * cosio2)) * cosio;
        _omgcof = _bstar * cc3 * Math.Cos(_argpo);
        _xmcof = _ecco > 1e-4 ? -TwoThirds * coef * _bstar / eeta : 0;
        _nodecf = 3.5 * omeosq * xhdot1 * _cc1;
        _t2cof = 1.5 * _cc1;
        // Guards the division for an inclination of 180 degrees.
        double onePlusCos = Math.Abs(cosio + 1) > 1.5e-12 ? 1 + cosio : 1.5e-12;
        _xlcof = -0.25 * J3OverJ2 * sinio * (3 + 5 * cosio) / onePlusCos;
        _aycof = -0.5 * J3OverJ2 * sinio;
        _delmo = Math.Pow(1 + _eta * Math.Cos(_mo), 3);
        _sinmao = Math.Sin(_mo);
        _x7thm1 = 7 * cosio2 - 1;

        if (!_simple)
        {
            double cc1sq = _cc1 * _cc1;
            _d2 = 4 * ao * tsi * cc1sq;
            double temp = _d2 * tsi * _cc1 / 3;
            _d3 = (17 * ao + sfour) * temp;
            _d4 = 0.5 * temp * ao * tsi * (221 * ao + 31 * sfour) * _cc1;
            _t3cof = _d2 + 2 * cc1sq;
            _t4cof = 0.25 * (3 * _d3 + _cc1 * (12 * _d2 + 10 * cc1sq));
            _t5cof = 0.2 * (3 * _d4 + 12 * _cc1 * _d3 + 6 * _d2 * _d2 + 15 * cc1sq * (2 * _d2 + cc1sq));
        }
    }

    /// <summary>The position, km in TEME, some minutes from the epoch.</summary>
    private Sgp4Data Position(double t)
    {
        // Secular gravity and drag.
        double xmdf = _mo + _mdot * t;
        double argpdf = _argpo + _argpdot * t;
        double nodedf = _nodeo + _nodedot * t;
        double argpm = argpdf, mm = xmdf, t2 = t * t;
        double nodem = nodedf + _nodecf * t2;
        double tempa = 1 - _cc1 * t;
        double tempe = _bstar * _cc4 * t;
        double templ = _t2cof * t2;
        if (!_simple)
        {
            double delomg = _omgcof * t;
            double delm = _xmcof * (Math.Pow(1 + _eta * Math.Cos(xmdf), 3) - _delmo);
            mm = xmdf + delomg + delm;
            argpm = argpdf - delomg - delm;
            double t3 = t2 * t, t4 = t3 * t;
            tempa -= _d2 * t2 + _d3 * t3 + _d4 * t4;
            tempe += _bstar * _cc5 * (Math.Sin(mm) - _sinmao);
            templ += _t3cof * t3 + t4 * (_t4cof + t * _t5cof);
        }

        double am = Math.Pow(Xke / _no, TwoThirds) * tempa * tempa;
        double nm = Xke / Math.Pow(am, 1.5);
        double em = _ecco - tempe;
        if (em >= 1 || em < -0.001 || double.IsNaN(am))
            throw new InvalidOperationException("The orbit has decayed.");
        em = Math.Max(em, 1e-6);
        mm += _no * templ;
        double xlm = mm + argpm + nodem;
        nodem %= TwoPi;
        argpm %= TwoPi;
        xlm %= TwoPi;
        mm = (xlm - argpm - nodem) % TwoPi;

        // Long-period periodics.
        double axnl = em * Math.Cos(argpm);
        double temp = 1 / (am * (1 - em * em));
        double aynl = em * Math.Sin(argpm) + temp * _aycof;
        double xl = mm + argpm + nodem + temp * _xlcof * axnl;

        // Kepler's equation, solved by Newton's method with a bounded step.
        double u = (xl - nodem) % TwoPi;
        double eo1 = u, sineo1 = 0, coseo1 = 1, step = 1;
        for (int k = 0; Math.Abs(step) >= 1e-12 && k < 10; k++)
        {
            sineo1 = Math.Sin(eo1);
            coseo1 = Math.Cos(eo1);
            step = (u - aynl * coseo1 + axnl * sineo1 - eo1) / (1 - coseo1 * axnl - sineo1 * aynl);
            step = Math.Clamp(step, -0.95, 0.95);
            eo1 += step;
        }

        // Short-period periodics.
        double ecose = axnl * coseo1 + aynl * sineo1;
        double esine = axnl * sineo1 - aynl * coseo1;
        double el2 = axnl * axnl + aynl * aynl;
        double pl = am * (1 - el2);
        if (pl < 0) throw new InvalidOperationException("The orbit has no valid semi-latus rectum.");
        double rl = am * (1 - ecose);
        double betal = Math.Sqrt(1 - el2);
        temp = esine / (1 + betal);
        double sinu = am / rl * (sineo1 - aynl - axnl * temp);
        double cosu = am / rl * (coseo1 - axnl + aynl * temp);
        double su = Math.Atan2(sinu, cosu);
        double sin2u = (cosu + cosu) * sinu;
        double cos2u = 1 - 2 * sinu * sinu;
        temp = 1 / pl;
        double temp1 = 0.5 * J2 * temp;
        double temp2 = temp1 * temp;
        double cosip = Math.Cos(_inclo), sinip = Math.Sin(_inclo);
        double mrt = rl * (1 - 1.5 * temp2 * betal * _con41) + 0.5 * temp1 * _x1mth2 * cos2u;
        su -= 0.25 * temp2 * _x7thm1 * sin2u;
        double xnode = nodem + 1.5 * temp2 * cosip * sin2u;
        double xinc = _inclo + 1.5 * temp2 * cosip * sinip * cos2u;
        if (mrt < 1) throw new InvalidOperationException("The satellite is below the Earth's surface.");

        // Orientation vectors to TEME.
        double sinsu = Math.Sin(su), cossu = Math.Cos(su);
        double snod = Math.Sin(xnode), cnod = Math.Cos(xnode);
        double sini = Math.Sin(xinc), cosi = Math.Cos(xinc);
        double ux = -snod * cosi * sinsu + cnod * cossu;
        double uy = cnod * cosi * sinsu + snod * cossu;
        double uz = sini * sinsu;
        double r = mrt * RadiusKm;
        return new Sgp4Data(r * ux, r * uy, r * uz);
    }
}
