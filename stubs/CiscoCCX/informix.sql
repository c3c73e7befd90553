-- Stands in for a CCX node's Informix real-time tables (on PostgreSQL, reached through the ODBC
-- stand-in driver), shaped like the Cisco CCX connector's Queue and ICD structures, plus a
-- historic function for RetrieveHistoricData. Run once per node with its number, e.g.
--   psql -h 127.0.0.2 -U brarolio -d brarolio_ccx -v node=2 -f informix.sql
-- Each node's counts differ by its number (loggedinagents is 10 * node + ...), so a reader can
-- tell which node's database it read. Recreates the tables.
DROP FUNCTION IF EXISTS csq_history(date);
DROP TABLE IF EXISTS rtcsqssummary;
DROP TABLE IF EXISTS rticdstatistics;

CREATE TABLE rtcsqssummary (
    csqname VARCHAR(50) PRIMARY KEY,
    loggedinagents INT, availableagents INT, unavailableagents INT,
    totalcalls INT, callshandled INT, callsabandoned INT, callsdequeued INT,
    enddatetime TIMESTAMP,
    callswaiting INT, workingagents INT, talkingagents INT, reservedagents INT,
    startdatetime TIMESTAMP,
    convavgtalkduration INTERVAL, convavgwaitduration INTERVAL, convlongesttalkduration INTERVAL,
    convlongestwaitduration INTERVAL, convoldestcontact INTERVAL
);

CREATE TABLE rticdstatistics (
    type VARCHAR(50) PRIMARY KEY,
    totalcsqs INT, loggedinagents INT, availableagents INT, unavailableagents INT,
    totalcalls INT, callshandled INT, callsabandoned INT, callswaiting INT,
    enddatetime TIMESTAMP,
    workingagents INT, talkingagents INT, reservedagents INT,
    startdatetime TIMESTAMP,
    convavgtalkduration INTERVAL, convavgwaitduration INTERVAL, convlongesttalkduration INTERVAL,
    convlongestwaitduration INTERVAL, convoldestcontact INTERVAL
);

INSERT INTO rtcsqssummary VALUES
    ('Sales', 10 * :node + 4, 2, 2, 30, 25, 3, 2, '2026-12-01 16:00:00', 1, 1, 1, 0, '2026-12-01 08:00:00',
     '00:03:10', '00:00:40', '00:12:00', '00:04:30', '00:00:25'),
    ('Support', 10 * :node + 6, 1, 5, 52, 47, 4, 1, '2026-12-01 16:00:00', 3, 2, 2, 1, '2026-12-01 08:00:00',
     '00:05:45', '00:01:20', '00:21:05', '00:09:15', '00:02:05');

INSERT INTO rticdstatistics VALUES
    ('overall', 2, 20 * :node + 10, 3, 7, 82, 72, 7, 4, '2026-12-01 16:00:00', 3, 3, 1, '2026-12-01 08:00:00',
     '00:04:50', '00:01:05', '00:21:05', '00:09:15', '00:02:05');

-- Calls handled and abandoned per queue on a day, from the queues that started that day.
CREATE FUNCTION csq_history(day date)
RETURNS TABLE (csqname VARCHAR, callshandled INT, callsabandoned INT)
LANGUAGE sql AS $$
    SELECT csqname, callshandled, callsabandoned FROM rtcsqssummary
    WHERE startdatetime::date = day ORDER BY csqname
$$;
