-- Stand-in for the breaker database dm_breakers-s22.dm, in its plain form (SQL text that
-- Jet64Lib.DBConnection.Open builds into a database on first use): the tables and columns the
-- add-in reads and writes, and no rows but the structure version. ix = integer key, i = integer,
-- d = real, s = text, b = Yes/No.
create table tblInts (ixInts integer primary key, sKey text, iValue integer);
create index sKey on tblInts (sKey);
insert into tblInts (sKey, iValue) values ('iStructureVersion', 22);

create table tblBreakerGroup (ixBreakerGroup integer primary key, sName text, ixBreakerGroupAbove integer);
create table tblBreakerBase (ixBreakerBase integer primary key, iFrame integer, bFuse boolean, bAdjustable boolean, iPolesBits integer, sFileReference text);
create table tblBreakerLeaf (ixBreakerLeaf integer primary key, ixBreakerGroup integer, ixBreakerBase integer, sName text, sDisplayName text);
create table tblBreakerTrip (ixBreakerTrip integer primary key, ixBreakerBase integer, ixBreakerInstGroup integer, iMinAmps integer, iMaxAmps integer, bChoices boolean, iVoltageMin integer, iVoltageMax integer, iInstType integer, dInstMin real, dInstMax real, dInstIncrement real, dInstWidth real);
create table tblBreakerTripChoice (ixBreakerTripChoice integer primary key, ixBreakerTrip integer, iAmps integer);
create table tblBreakerAdjustable (ixBreakerAdjustable integer primary key, ixBreakerBase integer, ixLTPickupGroup integer, ixLTDelayGroup integer, ixSTPickupGroup integer, ixIxTGroup integer, ixSTDelayGroup integer);
create index ixBreakerBase on tblBreakerAdjustable (ixBreakerBase);

create table tblBreakerInstGroup (ixBreakerInstGroup integer primary key, iGroup integer);
create table tblBreakerInst (ixBreakerInst integer primary key, ixBreakerInstGroup integer, sName text, sDisplayName text, ixBreakerThermalCurve integer, dMinInstCurrent real, dMaxInstCurrent real, dMaxInstTime real, dFilletCurrent1 real, dFilletTime1 real, dFilletCurrent2 real, dFilletTime2 real, dFilletCurrent3 real, dFilletTime3 real, dFilletCurrent4 real, dFilletTime4 real, dEndCurrent real, dEndTime real);
create table tblBreakerThermalCurve (ixBreakerThermalCurve integer primary key, sName text);
create table tblCurvePoint (ixBreakerThermalCurve integer, bMax boolean, dCurrent real, dTime real);

create table tblLTPickupGroup (ixLTPickupGroup integer primary key, dLTPickupMultiplier real, iLTPickupAlignment integer, dLTPickupWidth real);
create table tblLTDelayGroup (ixLTDelayGroup integer primary key, iLTDelayType integer, dLTDelaySlope real, dLTDelayMin real, dLTDelayMax real, dLTDelayIncrement real, dLTDelayWidth1 real, dLTDelayWidth2 real, dLTDelayCurrent real);
create table tblLTDelay (ixLTDelay integer primary key, ixLTDelayGroup integer, sName text, dSecondsMin real, dSecondsMax real, ixBreakerThermalCurve integer);
create table tblSTPickupGroup (ixSTPickupGroup integer primary key, iSTPickupType integer, dSTPickupMin real, dSTPickupMax real, dSTPickupIncrement real, dSTPickupWidth real);
create table tblSTPickup (ixSTPickup integer primary key, ixSTPickupGroup integer, sName text, dCurrentMin real, dCurrentMax real);
create table tblSTDelayGroup (ixSTDelayGroup integer primary key, iSTDelayType integer, dSTDelayMin real, dSTDelayMax real, dSTDelayIncrement real, dSTDelayWidth real, dSTDelayWidthNeg real, dSTDelayWidthNegMin real, dSTDelayWidthPos real, dSTDelayWidthPosMin real, dSTDelayTime real);
create table tblSTDelay (ixSTDelay integer primary key, ixSTDelayGroup integer, sName text, dTimeMin real, dTimeMax real, dCurrentMin real, dCurrentMax real, dSlopeMin real, dSlopeMax real);
create table tblSTDelayTolerance (ixSTDelayTolerance integer primary key, ixSTDelayGroup integer, dMinTime real, dMaxTime real, dTolerancePositive real, dToleranceNegative real);
create table tblIxTGroup (ixIxTGroup integer primary key, iIxTType integer, sIxTOnLabel text, sIxTOffLabel text, dIxTValue1 real, dIxTValue2 real, dIxTValue3 real, ixBreakerThermalCurve integer);
create table tblIxTOn (ixIxTOn integer primary key, ixIxTGroup integer, sName text, ixBreakerThermalCurve integer);
