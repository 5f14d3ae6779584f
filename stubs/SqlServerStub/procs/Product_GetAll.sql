SELECT Id, Name, Price FROM Products ORDER BY Id;
