-- Tables and procedures of the simulation database (T-SQL that SQL Server and the stand-in in
-- stubs/SqlServer both run).
CREATE TABLE Anchors (box1 smallint, lc1 bigint, seg1 smallint, box2 smallint, lc2 bigint, seg2 smallint, gtime float);
CREATE TABLE AnchorsBackup (box1 smallint, lc1 bigint, seg1 smallint, box2 smallint, lc2 bigint, seg2 smallint, gtime float);
CREATE TABLE ClockFit (boxid smallint, segment smallint, alpha float, beta float, chi2 float, points smallint, path varchar(8000));
CREATE TABLE LocalFit (box1 smallint, seg1 smallint, box2 smallint, seg2 smallint, alpha float, beta float, chi2 float, points smallint);
CREATE TABLE TimestampAccuracy (readings int, meanError real, meanAbsError real, minError real, maxError real, rmsError real, unfitSegments int);
GO
-- Error of every reading on either side of an anchor between two different segments whose segment
-- has a fit; keeps one row of figures and selects it.
CREATE PROCEDURE dbo.spTimestampAccuracy
AS
DELETE FROM TimestampAccuracy;
INSERT INTO TimestampAccuracy (readings, meanError, meanAbsError, minError, maxError, rmsError, unfitSegments)
SELECT COUNT(*), AVG(e.err), AVG(ABS(e.err)), MIN(e.err), MAX(e.err), SQRT(AVG(e.err * e.err)),
       (SELECT COUNT(*) FROM ClockFit WHERE alpha IS NULL)
FROM (SELECT f.alpha * a.lc1 + f.beta - a.gtime AS err
      FROM Anchors a JOIN ClockFit f ON f.boxid = a.box1 AND f.segment = a.seg1
      WHERE NOT (a.box1 = a.box2 AND a.seg1 = a.seg2) AND f.alpha IS NOT NULL
      UNION ALL
      SELECT f.alpha * a.lc2 + f.beta - a.gtime
      FROM Anchors a JOIN ClockFit f ON f.boxid = a.box2 AND f.segment = a.seg2
      WHERE NOT (a.box1 = a.box2 AND a.seg1 = a.seg2) AND f.alpha IS NOT NULL) e;
SELECT readings, meanError, meanAbsError, minError, maxError, rmsError, unfitSegments FROM TimestampAccuracy;
GO
-- The basestation is down for the last @down seconds: its self anchors of that time are removed.
CREATE PROCEDURE dbo.spBasestationDown @down int
AS
DELETE FROM AnchorsBackup;
INSERT INTO AnchorsBackup SELECT * FROM Anchors;
DELETE FROM Anchors
WHERE box1 = box2 AND seg1 = seg2 AND gtime > (SELECT MAX(gtime) FROM AnchorsBackup) - @down;
SELECT CAST((SELECT COUNT(*) FROM AnchorsBackup) - (SELECT COUNT(*) FROM Anchors) AS bigint) AS removed;
GO
-- Every anchor between two different segments in the last @down seconds is off by one second.
CREATE PROCEDURE dbo.spInjectErrors @down int
AS
DELETE FROM AnchorsBackup;
INSERT INTO AnchorsBackup SELECT * FROM Anchors;
UPDATE Anchors SET lc2 = lc2 + 1024
WHERE NOT (box1 = box2 AND seg1 = seg2) AND gtime > (SELECT MAX(gtime) FROM AnchorsBackup) - @down;
SELECT CAST(COUNT(*) AS bigint) AS changed FROM Anchors
WHERE NOT (box1 = box2 AND seg1 = seg2) AND gtime > (SELECT MAX(gtime) FROM AnchorsBackup) - @down;
GO
-- Puts back the anchors kept by spBasestationDown or spInjectErrors.
CREATE PROCEDURE dbo.spBasestationRestore
AS
DELETE FROM Anchors WHERE EXISTS (SELECT 1 FROM AnchorsBackup);
INSERT INTO Anchors SELECT * FROM AnchorsBackup;
DELETE FROM AnchorsBackup;
GO
