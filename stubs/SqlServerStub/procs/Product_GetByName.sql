SELECT Id, Name, Price FROM Products WHERE Name = @Name ORDER BY Id;
