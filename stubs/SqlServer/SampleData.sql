-- Sample data for trying the program on the SQL Server stand-in: two active users and one suspended.
INSERT INTO UserInfo (uid, uname, Status) VALUES ('6543210', 'Zhang San', 1);
INSERT INTO UserInfo (uid, uname, Status) VALUES ('0123456', 'Li Si', 1);
INSERT INTO UserInfo (uid, uname, Status) VALUES ('7654321', 'Wang Wu', 0);
