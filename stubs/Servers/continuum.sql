-- The Continuum alarm view. Times are local time text 'yyyy-MM-dd HH:mm:ss'; the 11th, 12th and
-- 13th characters of Priority are the priorities for ToState 2, any other ToState, and ToState 0.
CREATE TABLE AlarmView_V (
    PointName TEXT,
    NotifyClassName TEXT,
    AlarmName TEXT,
    TimeStamp DATETIME,
    MessageText TEXT,
    FromState INTEGER,
    ToState INTEGER,
    TimeOfLog DATETIME,
    Priority TEXT
);
